/*
 * Contract for sending a typed request on a stream and reading its typed reply.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    using System.IO;

    internal interface IClientProtocol
    {
        TReply RequestReply<TRequest, TReply>(Stream stream, TRequest payload, OperationCode operation);
    }
}
