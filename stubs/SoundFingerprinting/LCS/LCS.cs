// Stands in for the SoundFingerprinting core library: matched paths, coverage and candidates (SoundFingerprinting.LCS).
namespace SoundFingerprinting.LCS
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using ProtoBuf;

    using SoundFingerprinting.DAO;
    using SoundFingerprinting.Query;

    public enum QueryPathReconstructionStrategyType
    {
        Legacy,
        SingleBestPath,
        MultipleBestPaths
    }

    /// <summary>How a query covers a track along one matched path; times in seconds.</summary>
    public class Coverage
    {
        public Coverage(IEnumerable<MatchedWith> bestPath, double queryLength, double trackLength, double fingerprintLength, double permittedGap)
        {
            this.BestPath = bestPath.OrderBy(m => m.QueryMatchAt).ThenBy(m => m.TrackMatchAt).ToList();
            this.QueryLength = queryLength;
            this.TrackLength = trackLength;
            this.FingerprintLength = fingerprintLength;
            this.PermittedGap = permittedGap;
            if (!this.BestPath.Any())
            {
                this.QueryGaps = this.TrackGaps = Array.Empty<Gap>();
                return;
            }

            var query = this.BestPath.Select(m => (double)m.QueryMatchAt).Distinct().OrderBy(a => a).ToList();
            var track = this.BestPath.Select(m => (double)m.TrackMatchAt).Distinct().OrderBy(a => a).ToList();
            this.QueryMatchStartsAt = query[0];
            this.TrackMatchStartsAt = track[0];
            this.QueryMatchEndsAt = Math.Min(query[^1] + fingerprintLength, queryLength > 0 ? queryLength : double.MaxValue);
            this.TrackMatchEndsAt = Math.Min(track[^1] + fingerprintLength, trackLength > 0 ? trackLength : double.MaxValue);
            var queryGaps = InnerGaps(query, fingerprintLength, permittedGap);
            if (this.QueryMatchStartsAt > permittedGap)
            {
                queryGaps.Insert(0, new Gap(0, this.QueryMatchStartsAt, true));
            }

            if (queryLength - this.QueryMatchEndsAt > permittedGap)
            {
                queryGaps.Add(new Gap(this.QueryMatchEndsAt, queryLength, true));
            }

            this.QueryGaps = queryGaps;
            this.TrackGaps = InnerGaps(track, fingerprintLength, permittedGap);
        }

        public IEnumerable<MatchedWith> BestPath { get; }

        public double QueryLength { get; }

        public double TrackLength { get; }

        public double FingerprintLength { get; }

        public double PermittedGap { get; }

        public double QueryMatchStartsAt { get; }

        public double QueryMatchEndsAt { get; }

        public double TrackMatchStartsAt { get; }

        public double TrackMatchEndsAt { get; }

        public IEnumerable<Gap> QueryGaps { get; }

        public IEnumerable<Gap> TrackGaps { get; }

        public double QueryDiscreteCoverageLength => this.QueryMatchEndsAt - this.QueryMatchStartsAt;

        public double TrackDiscreteCoverageLength => this.TrackMatchEndsAt - this.TrackMatchStartsAt;

        public double QueryCoverageWithPermittedGapsLength => this.QueryDiscreteCoverageLength - this.QueryGaps.Where(g => !g.IsOnEdge).Sum(g => g.LengthInSeconds);

        public double TrackCoverageWithPermittedGapsLength => this.TrackDiscreteCoverageLength - this.TrackGaps.Sum(g => g.LengthInSeconds);

        public override string ToString() => $"Coverage[query {this.QueryMatchStartsAt:0.00}+{this.QueryCoverageWithPermittedGapsLength:0.00}/{this.QueryLength:0.00}, track {this.TrackMatchStartsAt:0.00}+{this.TrackCoverageWithPermittedGapsLength:0.00}/{this.TrackLength:0.00}]";

        private static List<Gap> InnerGaps(List<double> positions, double fingerprintLength, double permittedGap)
        {
            var gaps = new List<Gap>();
            for (int i = 1; i < positions.Count; ++i)
            {
                double start = positions[i - 1] + fingerprintLength;
                if (positions[i] - start > permittedGap)
                {
                    gaps.Add(new Gap(start, positions[i], false));
                }
            }

            return gaps;
        }
    }

    public static class CoverageExtensions
    {
        /// <summary>
        ///  Groups matches by their offset (track time - query time); per group keeps, for each query fingerprint, the match closest to the most common
        ///  offset, then the longest path increasing in both query and track.
        ///  SingleBestPath returns the best group only, the other strategies every group, best first.
        /// </summary>
        public static IEnumerable<Coverage> GetCoverages(this IEnumerable<MatchedWith> matches, QueryPathReconstructionStrategyType strategy, double queryLength, double trackLength, double fingerprintLength, double permittedGap)
        {
            var remaining = matches.OrderBy(m => m.TrackMatchAt - m.QueryMatchAt).ToList();
            double window = Math.Max(0.25, fingerprintLength);
            var coverages = new List<Coverage>();
            while (remaining.Any())
            {
                int bestStart = 0, bestEnd = 0;
                double bestScore = -1, score = 0;
                for (int start = 0, end = 0; start < remaining.Count; score -= remaining[start].Score, ++start)
                {
                    for (; end < remaining.Count && Offset(remaining[end]) - Offset(remaining[start]) <= window; ++end)
                    {
                        score += remaining[end].Score;
                    }

                    if (score > bestScore)
                    {
                        (bestScore, bestStart, bestEnd) = (score, start, end);
                    }
                }

                var group = remaining.GetRange(bestStart, bestEnd - bestStart);
                remaining.RemoveRange(bestStart, bestEnd - bestStart);
                coverages.Add(new Coverage(LongestIncreasingPath(group), queryLength, trackLength, fingerprintLength, permittedGap));
                if (strategy == QueryPathReconstructionStrategyType.SingleBestPath)
                {
                    break;
                }
            }

            return coverages.Where(c => c.BestPath.Any());
        }

        private static double Offset(MatchedWith m) => m.TrackMatchAt - m.QueryMatchAt;

        private static List<MatchedWith> LongestIncreasingPath(List<MatchedWith> group)
        {
            double mode = group.GroupBy(m => Math.Round(Offset(m), 3)).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Sum(m => m.Score)).First().Key;
            var sorted = group.GroupBy(m => m.QuerySequenceNumber)
                .Select(g => g.OrderBy(m => Math.Abs(Offset(m) - mode)).First())
                .OrderBy(m => m.QuerySequenceNumber)
                .ToList();
            var tails = new List<int>();
            var previous = new int[sorted.Count];
            for (int i = 0; i < sorted.Count; ++i)
            {
                int lo = 0, hi = tails.Count;
                while (lo < hi)
                {
                    int mid = (lo + hi) / 2;
                    if (sorted[tails[mid]].TrackSequenceNumber < sorted[i].TrackSequenceNumber)
                    {
                        lo = mid + 1;
                    }
                    else
                    {
                        hi = mid;
                    }
                }

                previous[i] = lo > 0 ? tails[lo - 1] : -1;
                if (lo == tails.Count)
                {
                    tails.Add(i);
                }
                else
                {
                    tails[lo] = i;
                }
            }

            var path = new List<MatchedWith>();
            for (int i = tails.Any() ? tails[^1] : -1; i >= 0; i = previous[i])
            {
                path.Add(sorted[i]);
            }

            path.Reverse();
            return path;
        }
    }

    /// <summary>Matched fingerprints per track, as returned by an efficient query.</summary>
    [ProtoContract]
    public class Candidates
    {
        [ProtoMember(1)]
        private List<TrackCandidates> tracks = new List<TrackCandidates>();

        public void AddMatchesForTrack(IModelReference trackReference, params MatchedWith[] matches)
        {
            var entry = this.tracks.FirstOrDefault(t => t.TrackReference.Equals(trackReference));
            if (entry == null)
            {
                entry = new TrackCandidates { TrackReference = trackReference };
                this.tracks.Add(entry);
            }

            entry.Matches.AddRange(matches);
        }

        public IEnumerable<KeyValuePair<IModelReference, IEnumerable<MatchedWith>>> GetMatches() =>
            this.tracks.Select(t => new KeyValuePair<IModelReference, IEnumerable<MatchedWith>>(t.TrackReference, t.Matches));

        [ProtoContract]
        private class TrackCandidates
        {
            [ProtoMember(1)]
            public IModelReference TrackReference { get; set; }

            [ProtoMember(2)]
            public List<MatchedWith> Matches { get; set; } = new List<MatchedWith>();
        }
    }
}
