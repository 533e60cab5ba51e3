/*
 * Decides whether several result entries together cover a query as consecutive parts. Entries with
 * too little gapped query coverage are dropped, and the rest get their list position as id before
 * going to a best-path selector. The chosen chain is accepted only if it has at least two parts
 * and its summed relative coverage reaches the threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using SoundFingerprinting.Query;

namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    public class ConcatenatedAdsLookupStrategy : IConcatenatedAdsLookupStrategy
    {
        /// <summary>
        /// An entry must exceed this gapped coverage length; an entry at exactly 5 is dropped.
        /// </summary>
        private const double MinQueryCoverageLength = 5;

        private readonly ILogger<ConcatenatedAdsLookupStrategy> logger;
        private readonly IGraphBestPathSelector<MatchEntry> graphResultEntrySelector;

        public ConcatenatedAdsLookupStrategy(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<ConcatenatedAdsLookupStrategy>();
            graphResultEntrySelector = new PartitionedQueryMatchesSelector(loggerFactory);
        }

        public IEnumerable<ResultEntry> GetConcatenatedParts(
            IEnumerable<ResultEntry> entries,
            double trackRelativeCoverageThreshold,
            out double totalQueryRelativeCoverage)
        {
            var validResultEntries = entries.Where(a => a.Coverage.QueryCoverageWithPermittedGapsLength > MinQueryCoverageLength).ToList();
            // Ids are positions in validResultEntries, which is how the last line maps the
            // selected matches back to their entries.
            var matchEntries = validResultEntries.Select((entry, index) => MatchEntry.FromResultEntry(index, entry)).ToList();
            var matches = graphResultEntrySelector.GetBestCoveragePath(matchEntries).ToList();

            if (matches.Any(a => a.Id == -1))
            {
                totalQueryRelativeCoverage = 0;
                return Array.Empty<ResultEntry>();
            }

            // One or zero matches are not a concatenation, so they yield nothing.
            if (matches.Count < 2)
            {
                totalQueryRelativeCoverage = 0;
                return Array.Empty<ResultEntry>();
            }

            // The sum stays in the out parameter even when it fails; for example, parts of 0.4 and
            // 0.35 give 0.75, which fails a 0.8 threshold.
            totalQueryRelativeCoverage = matches.Sum(a => a.QueryMatch.QueryRelativeCoverage);
            if (totalQueryRelativeCoverage < trackRelativeCoverageThreshold)
            {
                logger.LogInformation(
                    "Identified {Count} concatenated results, but their query coverage sum {QueryCoverageSum:0.00} didn't pass the threshold, results: {Results}",
                    matches.Count,
                    totalQueryRelativeCoverage,
                    string.Join(",", matches));
                    
                return Array.Empty<ResultEntry>();
            }

            return matches.Select(a => validResultEntries[a.Id]).ToList();
        }
    }
}
