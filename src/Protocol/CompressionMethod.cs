/*
 * Byte-sized codes for the compression a request packer reports applying.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    public enum CompressionMethod : byte
    {
        None = 0,
        Deflate = 1,
        GZip = 2
    }
}
