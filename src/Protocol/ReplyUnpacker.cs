/*
 * Turns a server reply on a stream into a typed payload. Uncompressed replies are read directly as
 * a length-prefixed protobuf message. Otherwise a header is parsed first, and the payload bytes
 * are read into a pooled buffer. They are then decompressed with GZip or Deflate and deserialized
 * the same way. Error replies and missing replies become exceptions.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    using System;
    using System.Buffers;
    using System.IO;
    using System.IO.Compression;

    using Microsoft.Extensions.Logging;

    using ProtoBuf;

    internal class ReplyUnpacker : IReplyUnpacker
    {
        private static readonly ArrayPool<byte> ReplyArrayPool = ArrayPool<byte>.Shared;

        private readonly IReplyHeaderParser headerParser = new ReplyHeaderParser();

        private readonly ILogger<ReplyUnpacker> logger;

        public ReplyUnpacker(ILoggerFactory loggerFactory)
        {
            this.logger = loggerFactory.CreateLogger<ReplyUnpacker>();
        }

        public T UnpackReply<T>(Stream stream, CompressionMethod compression)
        {
            // When the request used no compression the server sends no header, so the message
            // starts at the current stream position.
            if (compression == CompressionMethod.None)
            {
                return Unpack<T>(stream);
            }

            var header = this.headerParser.Parse(stream);

            this.logger.LogTrace("Server replied with version {0}, compression {1} and payload length {2}", header.Version, header.CompressionMethod, header.PayloadLength);
            // Decompression follows the method named in the reply header, not the one the request
            // used.
            return ReadReply<T>(header, stream);
        }

        private static T ReadReply<T>(ReplyHeader header, Stream stream)
        {
            // A length above int.MaxValue cannot be used to rent or index an array, so it is
            // rejected before any allocation.
            if (header.PayloadLength > int.MaxValue)
            {
                throw new SoundFingerprintingAlsavioException($"Reply payload length {header.PayloadLength} exceeds the maximum supported length of {int.MaxValue} bytes");
            }

            int payloadLength = (int)header.PayloadLength;
            // The rented array can be longer than requested, so every later use of it is bounded
            // by payloadLength.
            var buffer = ReplyArrayPool.Rent(payloadLength);

            try
            {
                int bytesRead = 0;
                // Stream.Read may return fewer bytes than asked for, so reading repeats until the
                // whole payload is in. A zero return means the stream ended early.
                while (bytesRead < payloadLength)
                {
                    int read = stream.Read(buffer, bytesRead, payloadLength - bytesRead);
                    if (read == 0)
                    {
                        throw new IOException($"Could not retrieve reply payload with length {header.PayloadLength}. Got only {bytesRead}.");
                    }

                    bytesRead += read;
                }

                // Restricting the memory stream to payloadLength keeps leftover bytes in the
                // larger rented array out of decompression.
                using var replyStream = new MemoryStream(buffer, 0, payloadLength);
                switch (header.CompressionMethod)
                {
                    case CompressionMethod.Deflate:
                        return DecompressDeflate<T>(replyStream);
                    case CompressionMethod.GZip:
                        return DecompressGzip<T>(replyStream);
                    // A header that names no compression, or an unknown value, ends here because a
                    // compressed reply was expected.
                    default:
                        throw new NotSupportedException($"Compression method {header.CompressionMethod} is not supported");
                }
            }
            finally
            {
                // Both switch arms fully deserialize before returning, so the buffer goes back to
                // the pool only after nothing reads it anymore.
                ReplyArrayPool.Return(buffer);
            }
        }

        private static T DecompressGzip<T>(Stream compressedStream)
        {
            // leaveOpen is true, so disposing the GZip stream does not close the memory stream,
            // which has its own using.
            using var gzipStream = new GZipStream(compressedStream, CompressionMode.Decompress, true);

            return Unpack<T>(gzipStream);
        }

        private static T DecompressDeflate<T>(Stream compressedStream)
        {
            using var deflate = new DeflateStream(compressedStream, CompressionMode.Decompress, true);

            return Unpack<T>(deflate);
        }

        private static T Unpack<T>(Stream stream)
        {
            // PrefixStyle.Fixed32 means a 4-byte length precedes the protobuf message, in both the
            // plain and the decompressed case.
            var reply = Serializer.DeserializeWithLengthPrefix<SoundFingerprintingReply<T>>(stream, PrefixStyle.Fixed32);
            if (reply == null)
            {
                throw new SoundFingerprintingAlsavioException("Server forcibly closed the connection from the client");
            }

            if (reply.Reply == ReplyCode.Error)
            {
                // The server's error text becomes the exception message; a null message becomes an
                // empty string.
                throw new SoundFingerprintingAlsavioException(reply.ErrorMessage ?? "");
            }

            return reply.Payload;
        }
    }
}
