/*
 * Writes a typed request into a destination stream and reports which CompressionMethod it applies.
 */
using System.IO;

namespace SoundFingerprinting.Alsavio.Protocol
{
    internal interface IRequestPacker
    {
        CompressionMethod CompressionMethod { get; }

        void PackRequest<T>(SoundFingerprintingRequest<T> request, Stream destinationStream);
    }
}
