namespace SoundFingerprinting.Alsavio.Protocol
{
    using System;
    using System.Linq;

    /// <summary>
    ///  Represents a request header.
    /// </summary>
    public class RequestHeader
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RequestHeader"/> class.
        /// </summary>
        /// <param name="operation">
        /// The operation code.
        /// </param>
        public RequestHeader(OperationCode operation)
        {
            this.Operation = operation;
            // Version 0 selects the short wire form, so headers built here never write compression
            // or payload length.
            this.Version = 0;
            this.CompressionMethod = CompressionMethod.None;
            this.PayloadLength = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RequestHeader"/> class.
        /// </summary>
        /// <param name="operation">
        /// The operation code.
        /// </param>
        /// <param name="version">
        /// The protocol version.
        /// /// </param>
        /// <param name="compressionMethod">
        /// The compression method.
        /// </param>
        /// <param name="payloadLength">
        /// The payload length.
        /// </param>
        public RequestHeader(OperationCode operation, ushort version, CompressionMethod compressionMethod, uint payloadLength)
        {
            // Only a compressed payload must declare a nonzero length; an uncompressed header may
            // carry 0.
            if (compressionMethod != CompressionMethod.None && payloadLength == 0)
            {
                throw new ArgumentException($"The compressed payload length must be set when using compression ({compressionMethod})", nameof(payloadLength));
            }

            this.Operation = operation;
            this.Version = version;
            this.CompressionMethod = compressionMethod;
            this.PayloadLength = payloadLength;
        }

        /// <summary>
        /// Gets the operation code.
        /// </summary>
        public OperationCode Operation { get; }

        /// <summary>
        /// Gets the version of the protocol.
        /// </summary>
        public ushort Version { get; }

        /// <summary>
        /// Gets the compression method on the payload.
        /// </summary>
        public CompressionMethod CompressionMethod { get; }

        /// <summary>
        /// Gets the length of the payload in bytes.
        /// </summary>
        public uint PayloadLength { get; }

        /// <summary>
        /// Gets the bytes representation of the header.
        /// </summary>
        /// <returns>
        /// Array of bytes.
        /// </returns>
        public byte[] GetBytes()
        {
            // Version 0 yields 4 bytes: operation, then version. Compression and length are left
            // out even when they were set.
            if (this.Version == 0)
            {
                return ByteUtils.GetBytes((ushort)this.Operation).Concat(ByteUtils.GetBytes(this.Version)).ToArray();
            }

            // Other versions yield 9 little-endian bytes: operation (2), version (2), compression
            // cast to one byte (1), payload length (4). A length of 5 ends the array with 05 00 00
            // 00.
            return ByteUtils.GetBytes((ushort)this.Operation).Concat(ByteUtils.GetBytes(this.Version)).Concat(new[] { (byte)this.CompressionMethod }).Concat(ByteUtils.GetBytes(this.PayloadLength)).ToArray();
        }
    }
}
