/*
 * Specialises BestPathSelector for MatchEntry by supplying the element weights, the stitch rule,
 * the element order and the final post-processing. Elements are matches whose best coverage length
 * is ad-length, ordered by query start. Any two matches that do not overlap in the query may be
 * stitched together. From the longest paths, the first one in which every match is ad-length is
 * returned, with synthetic Id -1 entries inserted for ad-length gaps before, between and after the
 * matches. Both the strategy and the edge scorer are built here, not injected.
 */
namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.Extensions.Logging;

    public class PartitionedQueryMatchesSelector : BestPathSelector<MatchEntry>
    {
        private readonly IAdLengthStrategy adLengthStrategy;

        private readonly IEdgeScorer edgeScorer;

        public PartitionedQueryMatchesSelector(ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            this.adLengthStrategy = AdLengthStrategyFactory.CreateNonChunkedAdLengthStrategy();
            this.edgeScorer = new EdgeScorer(this.adLengthStrategy);
        }

        protected override double GetWeight(MatchEntry match)
        {
            // For example, an edge score of 2 for the chosen coverage length and a track relative
            // coverage of 0.5 give a weight of 1.
            return this.edgeScorer.GetEdgeScore(match.GetBestCoverageLength(this.adLengthStrategy)) * match.TrackMatch.TrackRelativeCoverage; // well, the longer the match is, the closer the path is to the "perfect coverage"
        }

        protected override bool TryStitch(MatchEntry left, MatchEntry right, out double stitchWeight)
        {
            stitchWeight = 0;

            // stitch only matches that follow each other in the query without overlapping
            if (right.QueryMatch.QueryMatchStartsAt >= left.QueryMatch.QueryMatchEndsAt)
            {
                // Every allowed stitch costs the same fixed 0.1, however wide the gap between the
                // two matches.
                stitchWeight = 0.1;
                return true;
            }

            return false;
        }

        protected override MatchEntry[] SortElements(IEnumerable<MatchEntry> elements)
        {
            // Matches whose best coverage length is not ad-length are dropped before any path is
            // built; the rest are ordered by their start in the query.
            return elements
                .Where(a => this.adLengthStrategy.IsAd(a.GetBestCoverageLength(this.adLengthStrategy), out _))
                .OrderBy(a => a.QueryMatch.QueryMatchStartsAt).ToArray();
        }

        /// <summary>
        /// Projects where the matched track's start would fall in query time. For example, a query
        /// match at 30 with a track match at 10 means the track starts at 20 in the query.
        /// </summary>
        private static double TrackInQueryStartsAt(MatchEntry match)
        {
            return match.QueryMatch.QueryMatchStartsAt - match.TrackMatch.TrackMatchStartsAt;
        }

        private static double TrackInQueryEndsAt(MatchEntry match)
        {
            // Projected track end in query time: with the example above and a track length of 15,
            // this gives 35.
            return TrackInQueryStartsAt(match) + match.TrackMatch.TrackLength;
        }

        protected override List<MatchEntry> PostProcessLongestPaths(List<BestPath<MatchEntry>> longestPaths)
        {
            if (!longestPaths.Any())
            {
                return new List<MatchEntry>();
            }

            // Created once, but filled only for the first gap-free path, because that path returns
            // at once.
            var gapMatches = new List<MatchEntry>();
            foreach (List<MatchEntry> path in longestPaths.Select(a => a.Path))
            {
                // A path whose matches include any one that is not ad-length is skipped entirely.
                var containsGaps = path.Any(a => !this.adLengthStrategy.IsAd(a.GetBestCoverageLength(this.adLengthStrategy), out _));
                if (!containsGaps)
                {
                    // we have a proper continuous length of a track in the query, we can return it as is
                    double queryStartsAt = path[0].QueryMatch.QueryMatchStartsAt;
                    double trackInQueryStartsAt = TrackInQueryStartsAt(path[0]);
                    // A leading gap entry is added only when the query does not start with the
                    // match and the gap from 0 is itself ad-length.
                    if (queryStartsAt > 0 && this.adLengthStrategy.IsAd(queryStartsAt, out _))
                    {
                        // if we have a gap, between start of query and start of the first match
                        gapMatches.Add(new MatchEntry(
                            -1,
                            new QueryMatchEntry(-1, 0, queryStartsAt, queryStartsAt, path[0].QueryMatch.QueryLength),
                            new TrackMatchEntry(-1, 0, trackInQueryStartsAt, trackInQueryStartsAt, trackInQueryStartsAt)));
                    }

                    for (var i = 1; i < path.Count; i++)
                    {
                        var queryGapLength =
                            path[i].QueryMatch.QueryMatchStartsAt - path[i - 1].QueryMatch.QueryMatchEndsAt;
                        // The track gap is measured between projected track positions, not between
                        // the matched regions, so it can differ from the query gap.
                        var trackGapLength = TrackInQueryStartsAt(path[i]) - TrackInQueryEndsAt(path[i - 1]);

                        // Gaps between matches that are not ad-length get no entry, which leaves
                        // holes in the returned path.
                        if (this.adLengthStrategy.IsAd(queryGapLength, out _))
                        {
                            gapMatches.Add(new MatchEntry(
                                -1,
                                new QueryMatchEntry(
                                    -1,
                                    path[i - 1].QueryMatch.QueryMatchEndsAt,
                                    queryGapLength,
                                    queryGapLength,
                                    path[0].QueryMatch.QueryLength),
                                new TrackMatchEntry(
                                    -1,
                                    TrackInQueryEndsAt(path[i - 1]),
                                    trackGapLength,
                                    trackGapLength,
                                    trackGapLength)));
                        }
                    }

                    var lastIdx = path.Count - 1;
                    // The trailing track gap is measured from the projected track end to the
                    // query's end and can be negative if the track projects past it.
                    var lastQueryGapLength = path[lastIdx].QueryMatch.QueryLength - path[lastIdx].QueryMatch.QueryMatchEndsAt;
                    var lastTrackGap = path[lastIdx].QueryMatch.QueryLength - TrackInQueryEndsAt(path[lastIdx]);

                    if (path[lastIdx].QueryMatch.QueryMatchEndsAt < path[lastIdx].QueryMatch.QueryLength
                        && this.adLengthStrategy.IsAd(lastQueryGapLength, out _))
                    {
                        gapMatches.Add(new MatchEntry(
                            -1,
                            new QueryMatchEntry(
                                -1,
                                path[lastIdx].QueryMatch.QueryMatchEndsAt,
                                lastQueryGapLength,
                                lastQueryGapLength,
                                path[lastIdx].QueryMatch.QueryLength),
                            new TrackMatchEntry(
                                -1,
                                TrackInQueryEndsAt(path[lastIdx]),
                                lastTrackGap,
                                lastTrackGap,
                                lastTrackGap)));
                    }

                    // Gap entries are merged with the matches and ordered by query start, so the
                    // partitions read from left to right.
                    var fullPath = path.Concat(gapMatches).OrderBy(a => a.QueryMatch.QueryMatchStartsAt).ToList();
                    // A single match with no gaps is not treated as a partition, so an empty list
                    // is returned.
                    if (fullPath.Count <= 1) // only one match will be left after we filter it out
                    {
                        return new List<MatchEntry>();
                    }

                    return fullPath;
                }
            }

            // Reached when no longest path is free of non-ad-length matches.
            return new List<MatchEntry>();
        }
    }
}
