/*
 * Contract for reading a reply of type T from a stream, given its compression method.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    using System.IO;

    internal interface IReplyUnpacker
    {
        T UnpackReply<T>(Stream stream, CompressionMethod compression);
    }
}
