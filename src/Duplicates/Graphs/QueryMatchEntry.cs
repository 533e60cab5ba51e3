/*
 * Holds one query-side match taken from a result entry, with its derived end position and relative
 * coverage.
 */
using SoundFingerprinting.Query;

namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    /// <summary>
    /// Model tracking query match entry coverage on a given file.
    /// </summary>
    public record QueryMatchEntry(
        int Id,
        double QueryMatchStartsAt,
        double QueryCoverageWithPermittedGapsLength,
        double QueryDiscreteCoverageLength,
        double QueryLength)
    {
        public static QueryMatchEntry FromResultEntry(int id, ResultEntry resultEntry)
        {
            return new QueryMatchEntry(
                id,
                resultEntry.QueryMatchStartsAt,
                resultEntry.Coverage.QueryCoverageWithPermittedGapsLength,
                resultEntry.Coverage.QueryDiscreteCoverageLength,
                resultEntry.QueryLength);
        }

        /// <summary>
        /// The end uses the discrete coverage length, not the gapped one; for example, a start of
        /// 10 with a discrete length of 7 ends at 17.
        /// </summary>
        public double QueryMatchEndsAt => QueryMatchStartsAt + QueryDiscreteCoverageLength;

        /// <summary>
        /// For example, a gapped length of 15 over a query of 60 gives 0.25; a QueryLength of 0
        /// yields infinity or NaN.
        /// </summary>
        public double QueryRelativeCoverage => QueryCoverageWithPermittedGapsLength / QueryLength;
    }
}
