/*
 * Turns the result entries for one short query into a list of partitions that cover the query.
 * Entries with too little query coverage are dropped, and queries that are too long or not
 * ad-length yield nothing. The remaining entries are numbered and passed to
 * PartitionedQueryMatchesSelector. Its best path, which may include synthetic gap entries with
 * negative Ids, is accepted only if their summed query relative coverage reaches the caller's
 * threshold. Each accepted path element becomes a PartitionedMatch, and gap elements carry a null
 * track id.
 */
namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Query;

    public record PartitionedMatch(double StartsAt, double Length, string TrackId);

    public class PartitionedMatchesLookupStrategy : IPartitionedMatchesLookupStrategy
    {
        private const double LongestSegmentToPartition = 125;

        private const double MinQueryCoverageLength = 5;

        private readonly IGraphBestPathSelector<MatchEntry> partitioner;

        private readonly ILogger<PartitionedMatchesLookupStrategy> logger;

        private readonly IAdLengthStrategy adLengthStrategy;

        public PartitionedMatchesLookupStrategy(ILoggerFactory loggerFactory)
        {
            this.partitioner = new PartitionedQueryMatchesSelector(loggerFactory);
            this.logger = loggerFactory.CreateLogger<PartitionedMatchesLookupStrategy>();
            this.adLengthStrategy = AdLengthStrategyFactory.CreateNonChunkedAdLengthStrategy();
        }

        /// <summary>
        /// Returns partitioned query matches.
        /// </summary>
        /// <param name="entries">Query result entries.</param>
        /// <param name="trackRelativeCoverageThreshold">Ensures that result matches cover the track by some percents.</param>
        /// <returns>Partitioned matches by selecting overlapping or adjacent audio fingerprints.</returns>
        public IEnumerable<PartitionedMatch> GetPartitionedMatches(
            IEnumerable<ResultEntry> entries, double trackRelativeCoverageThreshold)
        {
            // Only entries with strictly more than MinQueryCoverageLength of gap-tolerant query
            // coverage take part; entries at exactly 5 are dropped.
            List<ResultEntry> eligibleEntries = entries.Where(a => a.Coverage.QueryCoverageWithPermittedGapsLength > MinQueryCoverageLength).ToList();

            if (!eligibleEntries.Any())
            {
                return Array.Empty<PartitionedMatch>();
            }

            // The query length is read from the first entry, on the premise that all entries come
            // from the same query.
            double queryLengthInSec = eligibleEntries[0].QueryLength;

            if (queryLengthInSec > LongestSegmentToPartition)
            {
                return Array.Empty<PartitionedMatch>();
            }

            // The whole query must itself have an ad length per the strategy, or nothing is
            // partitioned.
            if (!adLengthStrategy.IsAd(queryLengthInSec, out _))
            {
                return Array.Empty<PartitionedMatch>();
            }

            List<MatchEntry> matchEntries =
                eligibleEntries
                    .Select((entry, index) => MatchEntry.FromResultEntry(index, entry))
                    .ToList();

            List<MatchEntry> bestPath = this.partitioner.GetBestCoveragePath(matchEntries);

            // A path with no synthetic gap entry (Id below zero) is rejected, so only paths where
            // the selector filled at least one gap go on.
            if (!bestPath.Any(a => a.Id < 0))
            {
                return Array.Empty<PartitionedMatch>();
            }

            double queryCoverageSum = bestPath.Any() ? bestPath.Sum(a => a.QueryMatch.QueryRelativeCoverage) : 0;

            // For example, a path whose entries have query relative coverages of 0.4 and 0.5 sums
            // to 0.9; with a threshold of 0.95 it is rejected.
            if (queryCoverageSum < trackRelativeCoverageThreshold)
            {
                return Array.Empty<PartitionedMatch>();
            }

            this.logger.LogInformation(
                "The following best path covers track (QueryCoverageSum={QueryCoverageSum:0.00}, Threshold={Threshold}),\nMatches: {Matches}\nPartitions: {Path}",
                queryCoverageSum,
                trackRelativeCoverageThreshold,
                string.Join("\n", eligibleEntries),
                string.Join("\n", bestPath));

            // Gap entries have Id -1 and get a null track id; real entries look up their track
            // through the index stored as Id.
            return bestPath.Select(
                match => new PartitionedMatch(
                    match.QueryMatch.QueryMatchStartsAt,
                    match.GetBestCoverageLength(this.adLengthStrategy),
                    match.Id < 0 ? null! : eligibleEntries[match.Id].Track.Id));
        }
    }
}
