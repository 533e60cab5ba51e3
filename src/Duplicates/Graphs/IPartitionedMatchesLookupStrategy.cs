/*
 * Groups result entries into partitioned matches, using a track relative coverage threshold.
 */
namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    using System.Collections.Generic;

    using SoundFingerprinting.Query;

    public interface IPartitionedMatchesLookupStrategy
    {
        IEnumerable<PartitionedMatch> GetPartitionedMatches(IEnumerable<ResultEntry> entries, double trackRelativeCoverageThreshold);
    }
}
