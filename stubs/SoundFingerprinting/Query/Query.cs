// Stands in for the SoundFingerprinting core library: query results, matches and the query service (SoundFingerprinting.Query).
namespace SoundFingerprinting.Query
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    using ProtoBuf;

    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.DAO;
    using SoundFingerprinting.DAO.Data;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.LCS;
    using SoundFingerprinting.Utils;

    [Flags]
    public enum ReviewStatus
    {
        None = 0,
        ReviewRecommended = 1
    }

    [ProtoContract(SkipConstructor = true)]
    public class MatchedWith
    {
        public MatchedWith(uint querySequenceNumber, float queryMatchAt, uint trackSequenceNumber, float trackMatchAt, double score)
        {
            this.QuerySequenceNumber = querySequenceNumber;
            this.QueryMatchAt = queryMatchAt;
            this.TrackSequenceNumber = trackSequenceNumber;
            this.TrackMatchAt = trackMatchAt;
            this.Score = score;
        }

        [ProtoMember(1)]
        public uint QuerySequenceNumber { get; private set; }

        [ProtoMember(2)]
        public float QueryMatchAt { get; private set; }

        [ProtoMember(3)]
        public uint TrackSequenceNumber { get; private set; }

        [ProtoMember(4)]
        public float TrackMatchAt { get; private set; }

        [ProtoMember(5)]
        public double Score { get; private set; }

        public override string ToString() => $"MatchedWith[q {this.QuerySequenceNumber}@{this.QueryMatchAt:0.000}, t {this.TrackSequenceNumber}@{this.TrackMatchAt:0.000}, {this.Score}]";
    }

    public class Gap
    {
        public Gap(double start, double end, bool isOnEdge)
        {
            this.Start = start;
            this.End = end;
            this.IsOnEdge = isOnEdge;
        }

        public double Start { get; }

        public double End { get; }

        public bool IsOnEdge { get; }

        public double LengthInSeconds => this.End - this.Start;

        public override string ToString() => $"Gap[{this.Start:0.00}-{this.End:0.00}{(this.IsOnEdge ? ", edge" : string.Empty)}]";
    }

    public class ResultEntry
    {
        public ResultEntry(TrackData track, double score, DateTime matchedAt, Coverage coverage)
        {
            this.Track = track;
            this.Score = score;
            this.MatchedAt = matchedAt;
            this.Coverage = coverage;
        }

        public TrackData Track { get; }

        public string TrackId => this.Track.Id;

        public double Score { get; }

        public DateTime MatchedAt { get; }

        public Coverage Coverage { get; }

        public double QueryLength => this.Coverage.QueryLength;

        public double TrackLength => this.Coverage.TrackLength;

        public double QueryMatchStartsAt => this.Coverage.QueryMatchStartsAt;

        public double TrackMatchStartsAt => this.Coverage.TrackMatchStartsAt;

        public double QueryCoverageWithPermittedGapsLength => this.Coverage.QueryCoverageWithPermittedGapsLength;

        public double TrackCoverageWithPermittedGapsLength => this.Coverage.TrackCoverageWithPermittedGapsLength;

        public double QueryRelativeCoverage => this.QueryLength > 0 ? this.QueryCoverageWithPermittedGapsLength / this.QueryLength : 0;

        public double TrackRelativeCoverage => this.TrackLength > 0 ? this.TrackCoverageWithPermittedGapsLength / this.TrackLength : 0;

        /// <summary>Share of the shorter of query and track that the match covers.</summary>
        public double Confidence => Math.Min(1, Math.Max(this.QueryRelativeCoverage, this.TrackRelativeCoverage));

        public override string ToString() => $"ResultEntry[{this.Track}, score {this.Score}, at {this.MatchedAt:O}, {this.Coverage}]";
    }

    public class AVResultEntry
    {
        public AVResultEntry(ResultEntry audio, ResultEntry video)
        {
            this.Audio = audio;
            this.Video = video;
        }

        public ResultEntry Audio { get; }

        public ResultEntry Video { get; }

        public ResultEntry BestMatch => this.Audio ?? this.Video;

        public TrackData Track => this.BestMatch.Track;

        public string TrackId => this.BestMatch.TrackId;

        public DateTime MatchedAt => this.BestMatch.MatchedAt;

        public void Deconstruct(out ResultEntry audio, out ResultEntry video)
        {
            audio = this.Audio;
            video = this.Video;
        }

        public override string ToString() => $"AVResultEntry[{this.Audio}, {this.Video}]";
    }

    public class QueryCommandStats
    {
        public QueryCommandStats(int totalTracksAnalyzed, int totalFingerprintsAnalyzed, long queryDurationMilliseconds, long fingerprintingDurationMilliseconds)
        {
            this.TotalTracksAnalyzed = totalTracksAnalyzed;
            this.TotalFingerprintsAnalyzed = totalFingerprintsAnalyzed;
            this.QueryDurationMilliseconds = queryDurationMilliseconds;
            this.FingerprintingDurationMilliseconds = fingerprintingDurationMilliseconds;
        }

        public int TotalTracksAnalyzed { get; }

        public int TotalFingerprintsAnalyzed { get; }

        public long QueryDurationMilliseconds { get; }

        public long FingerprintingDurationMilliseconds { get; }

        public static QueryCommandStats Zero() => new QueryCommandStats(0, 0, 0, 0);
    }

    public class AVQueryCommandStats
    {
        public AVQueryCommandStats(QueryCommandStats audio, QueryCommandStats video)
        {
            this.Audio = audio;
            this.Video = video;
        }

        public QueryCommandStats Audio { get; }

        public QueryCommandStats Video { get; }
    }

    public class QueryResult
    {
        public QueryResult(IEnumerable<ResultEntry> resultEntries, Hashes queryHashes, QueryCommandStats stats)
        {
            this.ResultEntries = resultEntries.ToList();
            this.QueryHashes = queryHashes;
            this.Stats = stats;
        }

        public IEnumerable<ResultEntry> ResultEntries { get; }

        public Hashes QueryHashes { get; }

        public QueryCommandStats Stats { get; }

        public bool ContainsMatches => this.ResultEntries.Any();

        public ResultEntry BestMatch => this.ResultEntries.FirstOrDefault();
    }

    public class AVQueryResult
    {
        public AVQueryResult(QueryResult a, QueryResult v, AVHashes queryHashes, AVQueryCommandStats stats)
        {
            this.Audio = a;
            this.Video = v;
            this.QueryHashes = queryHashes;
            this.QueryCommandStats = stats ?? new AVQueryCommandStats(a?.Stats, v?.Stats);
            var audio = a?.ResultEntries ?? Enumerable.Empty<ResultEntry>();
            var video = v?.ResultEntries ?? Enumerable.Empty<ResultEntry>();
            this.ResultEntries = audio.Select(e => e.TrackId).Concat(video.Select(e => e.TrackId)).Distinct()
                .SelectMany(id =>
                {
                    var ae = audio.Where(e => e.TrackId == id).ToList();
                    var ve = video.Where(e => e.TrackId == id).ToList();
                    return Enumerable.Range(0, Math.Max(ae.Count, ve.Count)).Select(i => new AVResultEntry(ae.ElementAtOrDefault(i), ve.ElementAtOrDefault(i)));
                })
                .ToList();
        }

        public QueryResult Audio { get; }

        public QueryResult Video { get; }

        public AVHashes QueryHashes { get; }

        public AVQueryCommandStats QueryCommandStats { get; }

        /// <summary>Audio and video entries of the same track paired, in the order of the audio, then video results.</summary>
        public IEnumerable<AVResultEntry> ResultEntries { get; }

        public bool ContainsMatches => this.ResultEntries.Any();

        public AVResultEntry BestMatch => this.ResultEntries.FirstOrDefault();
    }

    public class AVQueryMatch
    {
        public AVQueryMatch(string id, QueryMatch audio, QueryMatch video, string streamId, ReviewStatus reviewStatus = ReviewStatus.None)
        {
            this.Id = id;
            this.Audio = audio;
            this.Video = video;
            this.StreamId = streamId;
            this.ReviewStatus = reviewStatus;
        }

        public string Id { get; }

        public QueryMatch Audio { get; }

        public QueryMatch Video { get; }

        public string StreamId { get; }

        public ReviewStatus ReviewStatus { get; }

        public TrackInfo Track => this.Audio?.Track ?? this.Video?.Track;

        public DateTime MatchedAt => this.Audio?.MatchedAt ?? this.Video?.MatchedAt ?? DateTime.MinValue;

        public void Deconstruct(out QueryMatch audio, out QueryMatch video)
        {
            audio = this.Audio;
            video = this.Video;
        }

        /// <summary>
        ///  Splits a match of a track that was cut into tracks[i] = segments[i] of it: one match per new track whose segment
        ///  the matched path covers by at least the threshold (0..1), with track times relative to the segment.
        /// </summary>
        public IEnumerable<AVQueryMatch> Split(TrackInfo[] tracks, TimeSegment[] segments, double threshold)
        {
            for (int i = 0; i < tracks.Length; ++i)
            {
                var audio = Split(this.Audio, tracks[i], segments[i], threshold);
                var video = Split(this.Video, tracks[i], segments[i], threshold);
                if (audio != null || video != null)
                {
                    yield return new AVQueryMatch(Guid.NewGuid().ToString(), audio, video, this.StreamId, this.ReviewStatus);
                }
            }
        }

        public override string ToString() => $"AVQueryMatch[{this.Id}, {this.StreamId}, {this.Audio}, {this.Video}]";

        private static QueryMatch Split(QueryMatch match, TrackInfo track, TimeSegment segment, double threshold)
        {
            if (match == null || segment.TotalSeconds <= 0)
            {
                return null;
            }

            var coverage = match.Coverage;
            var path = coverage.BestPath
                .Where(m => m.TrackMatchAt >= segment.StartsAt - 1e-3 && m.TrackMatchAt < segment.EndsAt - 1e-3)
                .Select(m => new MatchedWith(m.QuerySequenceNumber, m.QueryMatchAt, m.TrackSequenceNumber, (float)(m.TrackMatchAt - segment.StartsAt), m.Score))
                .ToList();
            if (!path.Any())
            {
                return null;
            }

            var split = new Coverage(path, coverage.QueryLength, segment.TotalSeconds, coverage.FingerprintLength, coverage.PermittedGap);
            if (split.TrackCoverageWithPermittedGapsLength / segment.TotalSeconds < threshold)
            {
                return null;
            }

            return new QueryMatch(Guid.NewGuid().ToString(), track, split, match.MatchedAt.AddSeconds(split.QueryMatchStartsAt - coverage.QueryMatchStartsAt));
        }
    }

    public interface IQueryFingerprintService
    {
        QueryResult Query(Hashes queryFingerprints, QueryConfiguration configuration, IModelService modelService);
    }

    /// <summary>
    ///  Looks the hashes up through the model service (which applies the threshold of votes), counts the votes of each
    ///  returned fingerprint against the query fingerprints, and builds one coverage per matched path of each track.
    /// </summary>
    public class QueryFingerprintService : IQueryFingerprintService
    {
        public static QueryFingerprintService Instance { get; } = new QueryFingerprintService();

        public QueryResult Query(Hashes queryFingerprints, QueryConfiguration configuration, IModelService modelService)
        {
            var stopwatch = Stopwatch.StartNew();
            var index = new Dictionary<(int, int), List<HashedFingerprint>>();
            foreach (var fingerprint in queryFingerprints)
            {
                for (int i = 0; i < fingerprint.HashBins.Length; ++i)
                {
                    if (!index.TryGetValue((i, fingerprint.HashBins[i]), out var list))
                    {
                        index[(i, fingerprint.HashBins[i])] = list = new List<HashedFingerprint>();
                    }

                    list.Add(fingerprint);
                }
            }

            var subFingerprints = index.Any() ? modelService.Query(queryFingerprints, configuration).ToList() : new List<SubFingerprintData>();
            var matches = new Dictionary<IModelReference, List<MatchedWith>>();
            foreach (var subFingerprint in subFingerprints)
            {
                var votes = new Dictionary<HashedFingerprint, int>();
                for (int i = 0; i < subFingerprint.Hashes.Length; ++i)
                {
                    if (index.TryGetValue((i, subFingerprint.Hashes[i]), out var list))
                    {
                        list.ForEach(q => votes[q] = votes.GetValueOrDefault(q) + 1);
                    }
                }

                foreach (var (query, count) in votes.Where(v => v.Value >= configuration.ThresholdVotes))
                {
                    if (!matches.TryGetValue(subFingerprint.TrackReference, out var list))
                    {
                        matches[subFingerprint.TrackReference] = list = new List<MatchedWith>();
                    }

                    list.Add(new MatchedWith(query.SequenceNumber, query.StartsAt, subFingerprint.SequenceNumber, subFingerprint.SequenceAt, count));
                }
            }

            var references = matches.Keys.ToList();
            var tracks = references.Any() ? modelService.ReadTracksByReferences(references).ToList() : new List<TrackData>();
            double fingerprintLength = configuration.FingerprintConfiguration.FingerprintLengthInSeconds;
            var entries = references
                .Select((reference, i) => (track: tracks.FirstOrDefault(t => Equals(t?.TrackReference, reference)) ?? tracks.ElementAtOrDefault(i), matched: matches[reference]))
                .Where(t => t.track != null)
                .SelectMany(t => t.matched
                    .GetCoverages(configuration.QueryPathReconstructionStrategy, queryFingerprints.DurationInSeconds, t.track.Length, fingerprintLength, configuration.PermittedGap)
                    .Select(coverage => new ResultEntry(t.track, coverage.BestPath.Sum(m => m.Score), queryFingerprints.RelativeTo.AddSeconds(coverage.QueryMatchStartsAt), coverage)))
                .OrderByDescending(e => e.Score)
                .Take(configuration.MaxTracksToReturn)
                .ToList();
            return new QueryResult(entries, queryFingerprints, new QueryCommandStats(tracks.Count, subFingerprints.Count, stopwatch.ElapsedMilliseconds, 0));
        }
    }

    /// <summary>Decides which entries of a real-time query are reported.</summary>
    public interface IRealtimeResultEntryFilter
    {
        bool Pass(AVResultEntry entry, bool canContinueInTheNextQuery);
    }

    /// <summary>Passes matches that ended inside the queried media.</summary>
    public class CompletedRealtimeMatchResultEntryFilter : IRealtimeResultEntryFilter
    {
        public bool Pass(AVResultEntry entry, bool canContinueInTheNextQuery) => !canContinueInTheNextQuery;
    }

    /// <summary>Passes matches still going on at the end of the queried media, when confident and long enough (seconds).</summary>
    public class OngoingRealtimeResultEntryFilter : IRealtimeResultEntryFilter
    {
        private readonly double minConfidence;
        private readonly double minTrackLength;

        public OngoingRealtimeResultEntryFilter(double minConfidence, double minTrackLength)
        {
            this.minConfidence = minConfidence;
            this.minTrackLength = minTrackLength;
        }

        public bool Pass(AVResultEntry entry, bool canContinueInTheNextQuery) =>
            canContinueInTheNextQuery && new[] { entry.Audio, entry.Video }.Any(e => e != null && e.Confidence >= this.minConfidence && e.TrackLength >= this.minTrackLength);
    }
}
