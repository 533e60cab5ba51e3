using System;
using SoundFingerprinting.Data;

namespace SoundFingerprinting.Alsavio;

/// <summary>
/// Represents a content hash resolver for stream.
/// </summary>
public interface IStreamingContentHashesResolver
{
    /// <summary>
    /// Resolves content hashes from stream at the specified start time and given length.
    /// </summary>
    /// <param name="streamId">Stream Id.</param>
    /// <param name="startsAt">Stream start parameter.</param>
    /// <param name="length">Length of the stream.</param>
    /// <param name="mediaType">Media type.</param>
    /// <returns>Resulting hashes.</returns>
    AVHashes GetHashesFromStream(string streamId, DateTime startsAt, float length, MediaType mediaType);
}
