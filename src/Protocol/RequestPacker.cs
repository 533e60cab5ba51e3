/*
 * Writes a request to a stream as a header followed by the protobuf-serialized request, optionally
 * compressed with Deflate or GZip. PackRequest passes to SerializeRequest, which first serializes
 * the whole request into a pooled memory stream through Serialize and then builds the header. An
 * uncompressed request gets a short header holding only the operation. A compressed one gets an
 * extended header with version, method and compressed length. The header bytes go out first, then
 * the payload stream is rewound and copied, and disposing it returns its buffer to the shared
 * pool.
 */
using Microsoft.IO;
using ProtoBuf;
using System;
using System.IO;
using System.IO.Compression;

namespace SoundFingerprinting.Alsavio.Protocol
{
    /// <summary>
    ///     Packs client request into an outbound stream.
    /// </summary>
    internal class RequestPacker : IRequestPacker
    {
        /// <summary>
        /// Written only into the extended header, so uncompressed requests carry no version.
        /// </summary>
        private const int Version = 1;

        /// <summary>
        ///     Static instance of memory stream manager to speed up memory stream allocations
        ///     https://github.com/Microsoft/Microsoft.IO.RecyclableMemoryStream#example-usage.
        /// </summary>
        private static readonly RecyclableMemoryStreamManager MemoryStreamManager = new RecyclableMemoryStreamManager();

        public RequestPacker(CompressionMethod compressionMethod)
        {
            CompressionMethod = compressionMethod;
        }

        public CompressionMethod CompressionMethod { get; }

        public void PackRequest<T>(SoundFingerprintingRequest<T> request, Stream destinationStream)
        {
            SerializeRequest(request, destinationStream, CompressionMethod);
        }

        private static void SerializeRequest<T>(SoundFingerprintingRequest<T> request, Stream destinationStream, CompressionMethod compressionMethod)
        {
            // The payload is fully serialized before the header is built, because the extended
            // header needs its byte length.
            using (var payloadStream = Serialize(request, compressionMethod))
            {
                RequestHeader requestHeader;
                // Example: a GZip payload of 200 bytes yields an extended header with version 1,
                // GZip and length 200; with None only the operation is written, and the payload's
                // own 4-byte length prefix gives its size.
                if (compressionMethod == CompressionMethod.None)
                {
                    requestHeader = new RequestHeader(request.Operation);
                }
                else
                {
                    // for now only version 1 exists as an extended request header
                    requestHeader = new RequestHeader(request.Operation, Version, compressionMethod, (uint)payloadStream.Length);
                }

                // The header is written before any payload byte, so the reader learns the
                // compression method before decoding the rest.
                var buffer = requestHeader.GetBytes();

                // write header
                destinationStream.Write(buffer, 0, buffer.Length);

                // rewind payload stream (it may have moved to the end while serializing to it)
                payloadStream.Position = 0;

                // write payload
                payloadStream.CopyTo(destinationStream);
            }
        }

        /// <summary>
        /// An unknown enum value throws NotSupportedException here, before anything reaches the
        /// destination stream, because the header is written only afterwards.
        /// </summary>
        private static Stream Serialize<T>(T @object, CompressionMethod compressionMethod)
        {
            Stream stream;

            switch (compressionMethod)
            {
                case CompressionMethod.Deflate:

                    stream = GetDeflatedStream(@object);
                    break;

                case CompressionMethod.GZip:

                    stream = GetGzippedStream(@object);
                    break;

                case CompressionMethod.None:

                    stream = GetAsIsStream(@object);
                    break;

                default:

                    throw new NotSupportedException($"Compression method {compressionMethod} is not supported");
            }

            return stream;
        }

        /// <summary>
        /// Writes a fixed 4-byte length prefix followed by the message. The stream is left at its
        /// end, and the caller owns and disposes it.
        /// </summary>
        private static Stream GetAsIsStream<T>(T @object)
        {
            var memoryStream = MemoryStreamManager.GetStream();
            Serializer.SerializeWithLengthPrefix(memoryStream, @object, PrefixStyle.Fixed32);

            return memoryStream;
        }

        /// <summary>
        /// The length prefix and message pass through GZip at the fastest level, so after
        /// decompression the reader still finds the prefix. leaveOpen keeps the memory stream alive
        /// when the wrapper is disposed. Because the return is inside the using block, the wrapper
        /// is disposed and its final compressed bytes are flushed before the caller receives the
        /// stream.
        /// </summary>
        private static Stream GetGzippedStream<T>(T @object)
        {
            var memoryStream = MemoryStreamManager.GetStream();
            using (var gzip = new GZipStream(memoryStream, CompressionLevel.Fastest, leaveOpen: true))
            {
                Serializer.SerializeWithLengthPrefix(gzip, @object, PrefixStyle.Fixed32);

                return memoryStream;
            }
        }

        /// <summary>
        /// Same as the GZip path, but it writes raw Deflate data with no GZip header or trailer;
        /// disposal at the end of the using block flushes the last block in the same way.
        /// </summary>
        private static Stream GetDeflatedStream<T>(T @object)
        {
            var memoryStream = MemoryStreamManager.GetStream();
            using (var deflate = new DeflateStream(memoryStream, CompressionLevel.Fastest, leaveOpen: true))
            {
                Serializer.SerializeWithLengthPrefix(deflate, @object, PrefixStyle.Fixed32);

                return memoryStream;
            }
        }
    }
}
