namespace SoundFingerprinting.Alsavio.Duplicates;

using System.Collections.Generic;

using SoundFingerprinting.Query;

/// <summary>
///  Split regions for a track matched by provided AVHashes.
/// </summary>
/// <param name="TrackId">Track Id for which the request was executed</param>
/// <param name="Concatenations">Concatenations identified</param>
/// <param name="Partitions">Split regions</param>
/// <param name="AnalyzedTracks">Matches in a form of a votes table</param>
public record SplitGroup(
    string TrackId,
    IEnumerable<SplitRegion> Concatenations,
    IEnumerable<SplitRegion> Partitions,
    IEnumerable<AVResultEntry> AnalyzedTracks)
{
    /// <summary>
    /// Create an empty split group record.
    /// </summary>
    /// <returns>Split Group record</returns>
    public static SplitGroup Empty() => new(string.Empty, [], [], []);
}
