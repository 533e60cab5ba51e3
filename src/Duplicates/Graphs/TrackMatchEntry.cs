/*
 * Holds the track-side figures of one match, copied from a ResultEntry, and derives its end
 * position and relative coverage.
 */
namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    using SoundFingerprinting.Query;

    public record TrackMatchEntry(
        int Id,
        double TrackMatchStartsAt,
        double TrackCoverageWithPermittedGapsLength,
        double TrackDiscreteCoverageLength,
        double TrackLength)
    {
        public static TrackMatchEntry FromResultEntry(int id, ResultEntry resultEntry) =>
            new(
                id,
                resultEntry.TrackMatchStartsAt,
                resultEntry.Coverage.TrackCoverageWithPermittedGapsLength,
                resultEntry.Coverage.TrackDiscreteCoverageLength,
                resultEntry.Track.Length);

        /// <summary>
        /// The end uses the discrete coverage length, not the gap-tolerant one.
        /// </summary>
        public double TrackMatchEndsAt => TrackMatchStartsAt + TrackDiscreteCoverageLength;

        /// <summary>
        /// For example, 15 of a 30-long track gives 0.5; a TrackLength of 0 gives an infinite or
        /// NaN double.
        /// </summary>
        public double TrackRelativeCoverage => TrackCoverageWithPermittedGapsLength / TrackLength;
    }
}
