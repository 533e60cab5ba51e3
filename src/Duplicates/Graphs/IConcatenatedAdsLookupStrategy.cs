/*
 * Finds the result entries that are concatenated parts, using a track relative coverage threshold,
 * and outputs the total query relative coverage.
 */
namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    using System.Collections.Generic;

    using SoundFingerprinting.Query;

    public interface IConcatenatedAdsLookupStrategy
    {
        IEnumerable<ResultEntry> GetConcatenatedParts(IEnumerable<ResultEntry> entries, double trackRelativeCoverageThreshold, out double totalQueryRelativeCoverage);
    }
}
