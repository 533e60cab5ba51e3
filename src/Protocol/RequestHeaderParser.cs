/*
 * Reads a request header from a stream in one or two stages. The first four bytes hold a 16-bit
 * operation code and a 16-bit version. A zero version ends the header there. Any other version
 * makes the parser read five more bytes: a compression method byte and a 32-bit body length. A
 * short read at either stage returns null instead of a header.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SoundFingerprinting.Alsavio.Protocol
{
    internal class RequestHeaderParser : IRequestHeaderParser
    {
        private readonly ILogger<RequestHeaderParser> logger;

        public RequestHeaderParser(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<RequestHeaderParser>();
        }

        public async Task<RequestHeader> ParseAsync(Stream stream, CancellationToken cancellationToken)
        {
            var buffer = new byte[4]; // operation code + version

            // Because throwOnEndOfStream is false, a stream that ends early returns fewer bytes
            // instead of throwing, and the check below turns that into null.
            var readBytes = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, cancellationToken).ConfigureAwait(false);

            if (readBytes != buffer.Length)
            {
                logger.LogTrace("Tried to read the first {BufferLength} bytes from the request header, got {ActualReadBytes} bytes",
                    buffer.Length, readBytes);
                return null;
            }

            // BitConverter follows the host's byte order, so on a little-endian host the bytes 03
            // 00 give operation code 3.
            var operationCode = (OperationCode)BitConverter.ToUInt16(buffer, 0);
            var version = BitConverter.ToUInt16(buffer, 2);

            if (version == 0) // only operation code
            {
                return new RequestHeader(operationCode);
            }

            // we're dealing with extended request headers
            return await BuildRequestHeader(stream, version, operationCode, cancellationToken)
                .ConfigureAwait(false);
        }

        private async Task<RequestHeader> BuildRequestHeader(Stream stream, ushort version, OperationCode operation, CancellationToken cancellationToken)
        {
            var extendedBuffer = new byte[5]; // 5 bytes for compression method + body length

            // we've read version and operation, read next 5 bytes
            var extendedBytesRead = await stream.ReadAtLeastAsync(extendedBuffer, extendedBuffer.Length, false, cancellationToken)
                .ConfigureAwait(false);

            if (extendedBytesRead != extendedBuffer.Length)
            {
                logger.LogError("Tried to read the next {ExtendedBufferLength} bytes from the extended request header with version {Version} and operation code {Operation}, got {ExtendedBytesRead} bytes",
                    extendedBuffer.Length, version, operation, extendedBytesRead);
                return null;
            }

            var compressionMethod = (CompressionMethod)extendedBuffer[0];
            // The body length starts at offset 1, right after the single compression byte, so it
            // uses extendedBuffer[1] through extendedBuffer[4].
            var bodyLength = BitConverter.ToUInt32(extendedBuffer, 1);

            return new RequestHeader(operation, version, compressionMethod, bodyLength);
        }
    }
}
