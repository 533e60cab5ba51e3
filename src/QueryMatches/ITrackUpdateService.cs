/*
 * Contract for two asynchronous track operations: one takes a track id and its replacement id, and
 * the other takes a track, its hashes and the regions to split it into.
 */
namespace SoundFingerprinting.Alsavio.QueryMatches
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using SoundFingerprinting.Data;
    using SoundFingerprinting.Alsavio.Duplicates;

    /// <summary>
    ///  Updates tracks and reassigns their query matches.
    /// </summary>
    public interface ITrackUpdateService
    {
        Task ReplaceTrackIdWithReplacementTrackIdAsync(string trackId, string replacementTrackId);

        Task SplitAndReassignMatchesAsync(TrackInfo track, AVHashes hashes, IEnumerable<SplitRegion> splitRegions);
    }
}
