/*
 * Builds the reply header that precedes a payload, written as version, one compression byte, then
 * payload length, in that order.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    using System.Linq;

    public class ReplyHeader
    {
        public ReplyHeader(ushort version, CompressionMethod compressionMethod, uint payloadLength)
        {
            this.Version = version;
            this.CompressionMethod = compressionMethod;
            this.PayloadLength = payloadLength;
        }

        public ushort Version { get; }

        public CompressionMethod CompressionMethod { get; }

        public uint PayloadLength { get; }

        public byte[] GetBytes()
        {
            // The compression method is cast to a single byte, so its values must fit in 0 to 255.
            return
                ByteUtils.GetBytes(this.Version)
                    .Concat(new[] { (byte)this.CompressionMethod })
                    .Concat(ByteUtils.GetBytes(this.PayloadLength)).ToArray();
        }

        /// <summary>
        /// Seven covers the ushort, the compression byte and the uint; changing a field type or
        /// adding a field requires updating it.
        /// </summary>
        public static int Size => 7;
    }
}
