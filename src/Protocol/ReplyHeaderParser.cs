/*
 * Reads the fixed-size reply header from a stream and splits it into version, compression method
 * and payload length.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    using System;
    using System.IO;

    using ProtoBuf;

    internal class ReplyHeaderParser : IReplyHeaderParser
    {
        public ReplyHeader Parse(Stream stream)
        {
            var headerBytes = new byte[ReplyHeader.Size];

            // With throwOnEndOfStream false, a count below the header size means the stream ended
            // before a full header arrived.
            if (stream.ReadAtLeast(headerBytes, headerBytes.Length, false) != headerBytes.Length)
            {
                throw new SoundFingerprintingAlsavioException("Server forcibly closed the connection from the client");
            }

            // Layout: bytes 0–1 hold the version, byte 2 the compression method, and bytes 3–6 the
            // payload length.
            ushort version = BitConverter.ToUInt16(headerBytes, 0);
            var compressionMethod = (CompressionMethod)headerBytes[2];
            uint payloadLength = BitConverter.ToUInt32(headerBytes, 3);

            return new ReplyHeader(version, compressionMethod, payloadLength);
        }
    }
}
