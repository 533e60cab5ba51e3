namespace SoundFingerprinting.Alsavio.OriginalPoints
{
    using System.Collections.Generic;

    using SoundFingerprinting.Data;

    /// <summary>
    ///  Reads original points (frames) stored with the fingerprints of a track.
    /// </summary>
    public interface IOriginalPointsReader
    {
        /// <summary>
        /// Reads the points of the given track and media type for the listed sequence numbers.
        /// </summary>
        IEnumerable<OriginalPoint> ReadOriginalPoints(string trackId, MediaType mediaType, IEnumerable<uint> sequenceNumbers);
    }
}
