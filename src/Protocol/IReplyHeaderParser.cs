/*
 * Contract for reading a reply header from a stream.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    using System.IO;

    internal interface IReplyHeaderParser
    {
        ReplyHeader Parse(Stream stream);
    }
}
