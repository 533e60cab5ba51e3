/*
 * Sends one request and reads its reply over the same stream. The payload is wrapped with the
 * operation code and the current UTC time, written by the request packer, and then read back by
 * the reply unpacker.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    using System;
    using System.IO;

    using ProtoBuf;

    internal class ClientProtocol : IClientProtocol
    {
        private readonly IRequestPacker requestPacker;

        private readonly IReplyUnpacker replyUnpacker;

        public ClientProtocol(IRequestPacker requestPacker, IReplyUnpacker replyUnpacker)
        {
            this.requestPacker = requestPacker;
            this.replyUnpacker = replyUnpacker;
        }

        public TReply RequestReply<TRequest, TReply>(Stream stream, TRequest payload, OperationCode operation)
        {
            var request = new SoundFingerprintingRequest<TRequest>(payload, operation, DateTime.UtcNow, null);
            this.requestPacker.PackRequest(request, stream);
            // The unpacker is given the packer's compression method because the reply format
            // depends on it: with no compression the reply carries no header.
            return this.replyUnpacker.UnpackReply<TReply>(stream, this.requestPacker.CompressionMethod);
        }
    }
}
