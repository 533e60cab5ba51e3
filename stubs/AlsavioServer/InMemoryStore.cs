// Stands in for the Alsavio server's storage: tracks, hashes, original points and query matches kept in memory.
namespace AlsavioServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using SoundFingerprinting.Alsavio.Api;
    using SoundFingerprinting.Alsavio.AudioVideo.Query;
    using SoundFingerprinting.Alsavio.Payloads;
    using SoundFingerprinting.Alsavio.Protocol;
    using SoundFingerprinting.DAO;
    using SoundFingerprinting.DAO.Data;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.LCS;
    using SoundFingerprinting.Query;

    using AVQueryMatch = SoundFingerprinting.Alsavio.Api.AVQueryMatch;
    using TrackInfo = SoundFingerprinting.Data.TrackInfo;

    internal sealed class InMemoryStore
    {
        private readonly Dictionary<string, StoredTrack> tracks = new Dictionary<string, StoredTrack>();
        private readonly SortedDictionary<string, AVQueryMatch> matches = new SortedDictionary<string, AVQueryMatch>(StringComparer.Ordinal);
        private uint nextReference;

        public void Register(AlsavioServerHost host)
        {
            host.On<InsertPayload, bool>(OperationCode.Insert, this.Insert);
            host.On<TrackInfo, bool>(OperationCode.UpdateTrack, this.UpdateTrack);
            host.On<string, bool>(OperationCode.DeleteTrack, id => this.tracks.Remove(id));
            host.On<string, TrackInfo>(OperationCode.ReadTrackById, id => this.tracks.GetValueOrDefault(id ?? string.Empty)?.Info);
            host.On<string, string[]>(OperationCode.GetTrackIds, _ => this.tracks.Keys.ToArray());
            host.On<string, AVHashes>(OperationCode.ReadHashesByTrackId, this.ReadHashes);
            host.On<string, ModelServiceInfo[]>(OperationCode.Info, _ => this.Info());
            host.On<BatchedQueryPayload, SubFingerprintData[]>(OperationCode.Query, this.Query);
            host.On<QueryEfficientlyPayload, Candidates>(OperationCode.QueryEfficiently, this.QueryEfficiently);
            host.On<IModelReference[], TrackData[]>(OperationCode.ReadTracksByReferences, this.ReadTracksByReferences);
            host.On<ReadOriginalPointsPayload, OriginalPoint[]>(OperationCode.ReadOriginalPoints, this.ReadOriginalPoints);
            host.On<InsertQueryMatchesPayload, bool>(OperationCode.RegisterQueryMatches, this.RegisterMatches);
            host.On<GetMatchesPayload, AVQueryMatches>(OperationCode.GetMatches, this.GetMatches);
            host.On<DeleteMatchesPayload, int>(OperationCode.DeleteMatches, this.DeleteMatches);
        }

        private bool Insert(InsertPayload payload)
        {
            if (!this.tracks.TryGetValue(payload.Track.Id, out var track))
            {
                track = this.tracks[payload.Track.Id] = new StoredTrack(new ModelReference<uint>(++this.nextReference));
            }

            track.Info = payload.Track;
            if (payload.Hashes is { IsEmpty: false })
            {
                track.Hashes[payload.Hashes.MediaType] = payload.Hashes;
            }

            return true;
        }

        private bool UpdateTrack(TrackInfo info)
        {
            if (!this.tracks.TryGetValue(info.Id, out var track))
            {
                return false;
            }

            track.Info = info;
            return true;
        }

        private AVHashes ReadHashes(string id)
        {
            var track = this.tracks.GetValueOrDefault(id ?? string.Empty);
            return track == null ? AVHashes.Empty : new AVHashes(track.Hashes.GetValueOrDefault(MediaType.Audio), track.Hashes.GetValueOrDefault(MediaType.Video));
        }

        private ModelServiceInfo[] Info() =>
            new[] { MediaType.Audio, MediaType.Video }
                .Select(mediaType => new ModelServiceInfo(
                    mediaType.ToString(),
                    this.tracks.Values.Count(t => t.Hashes.ContainsKey(mediaType)),
                    this.tracks.Values.Sum(t => t.Hashes.GetValueOrDefault(mediaType)?.Count ?? 0),
                    mediaType))
                .ToArray();

        private SubFingerprintData[] Query(BatchedQueryPayload payload)
        {
            var queries = (payload.Hashes ?? Enumerable.Empty<HashWrapper>()).Select(h => h.Hash ?? Array.Empty<int>()).ToList();
            return this.Stored(payload.MediaType, payload.YesMetaFieldsFilter, payload.NoMetaFieldsFilter)
                .Where(s => queries.Any(q => Votes(q, s.Fingerprint.HashBins) >= payload.ThresholdVotes))
                .Select(s => new SubFingerprintData(s.Fingerprint.HashBins, s.Fingerprint.SequenceNumber, s.Fingerprint.StartsAt, s.Reference, s.Track.Reference))
                .ToArray();
        }

        private Candidates QueryEfficiently(QueryEfficientlyPayload payload)
        {
            var candidates = new Candidates();
            var stored = this.Stored(payload.Hashes.MediaType, payload.YesMetaFieldsFilter, payload.NoMetaFieldsFilter).ToList();
            foreach (var query in payload.Hashes)
            {
                foreach (var s in stored)
                {
                    int votes = Votes(query.HashBins, s.Fingerprint.HashBins);
                    if (votes >= payload.ThresholdVotes)
                    {
                        candidates.AddMatchesForTrack(s.Track.Reference, new MatchedWith(query.SequenceNumber, query.StartsAt, s.Fingerprint.SequenceNumber, s.Fingerprint.StartsAt, votes));
                    }
                }
            }

            return candidates;
        }

        private TrackData[] ReadTracksByReferences(IModelReference[] references)
        {
            var byReference = this.tracks.Values.ToDictionary(t => (IModelReference)t.Reference);
            return (references ?? Array.Empty<IModelReference>())
                .Where(byReference.ContainsKey)
                .Select(r => byReference[r])
                .Select(t => new TrackData(t.Info.Id, t.Info.Artist, t.Info.Title, t.Hashes.Values.Select(h => h.DurationInSeconds).DefaultIfEmpty(0).Max(), t.Reference, t.Info.MetaFields, t.Info.MediaType))
                .ToArray();
        }

        private OriginalPoint[] ReadOriginalPoints(ReadOriginalPointsPayload payload)
        {
            var hashes = this.tracks.GetValueOrDefault(payload.TrackId ?? string.Empty)?.Hashes.GetValueOrDefault(payload.MediaType);
            var wanted = new HashSet<uint>(payload.SequenceNumbers ?? Enumerable.Empty<uint>());
            return (hashes ?? Enumerable.Empty<HashedFingerprint>())
                .Where(f => wanted.Contains(f.SequenceNumber) && f.OriginalPoint.Length > 0)
                .Select(f => new OriginalPoint(f.SequenceNumber, f.OriginalPoint))
                .ToArray();
        }

        private bool RegisterMatches(InsertQueryMatchesPayload payload)
        {
            foreach (var match in payload.QueryMatches ?? Enumerable.Empty<AVQueryMatch>())
            {
                this.matches[match.Id] = match;
            }

            return true;
        }

        private AVQueryMatches GetMatches(GetMatchesPayload payload)
        {
            var query = payload.QueryParams;
            var filtered = this.Filter(query.Filters).Where(m => string.IsNullOrEmpty(query.StreamId) || m.StreamId == query.StreamId).Where(m => Within(m, query)).ToList();
            var after = query.Cursor?.Next ?? string.Empty;
            var page = filtered.Where(m => string.CompareOrdinal(m.Id, after) > 0).Take(query.Limit).ToList();
            var last = page.Count > 0 && page[^1] != filtered[^1] ? page[^1].Id : string.Empty;
            return new AVQueryMatches(page, filtered.Count, Enumerable.Empty<Facet>(), new Cursor(last));
        }

        private int DeleteMatches(DeleteMatchesPayload payload)
        {
            var deleted = this.Filter(payload.QueryParams.Filters).Select(m => m.Id).ToList();
            deleted.ForEach(id => this.matches.Remove(id));
            return deleted.Count;
        }

        private IEnumerable<AVQueryMatch> Filter(string[] filters)
        {
            // "trackId:<id>" and "streamId:<id>" are understood; any other filter is refused, so that a delete never removes more than it names
            var parsed = (filters ?? Array.Empty<string>()).Select(f => f.Split(':', 2)).ToList();
            var unknown = parsed.FirstOrDefault(f => f.Length != 2 || (f[0] != "trackId" && f[0] != "streamId"));
            if (unknown != null)
            {
                throw new ArgumentException($"unknown filter '{string.Join(':', unknown)}'");
            }

            return this.matches.Values.Where(m => parsed.All(f => (f[0] == "trackId" ? m.Track?.Id : m.StreamId) == f[1]));
        }

        private static bool Within(AVQueryMatch match, MatchesQueryParams query)
        {
            // a point query keeps the matches that happened within [From, To], a range query those whose matched stretch of the stream overlaps it
            double length = query.FromToQueryType == FromToQueryType.RangeQuery ? new[] { match.Audio, match.Video }.Max(m => m?.Coverage.QueryCoverageLength ?? 0) : 0;
            return match.MatchedAt <= query.To && match.MatchedAt.AddSeconds(length) >= query.From;
        }

        private IEnumerable<StoredFingerprint> Stored(MediaType mediaType, IDictionary<string, string> yes, IDictionary<string, string> no)
        {
            return from track in this.tracks.Values
                   where (yes ?? new Dictionary<string, string>()).All(f => track.Info.MetaFields.TryGetValue(f.Key, out var v) && v == f.Value)
                   where !(no ?? new Dictionary<string, string>()).Any(f => track.Info.MetaFields.TryGetValue(f.Key, out var v) && v == f.Value)
                   where track.Hashes.ContainsKey(mediaType)
                   from fingerprint in track.Hashes[mediaType]
                   select new StoredFingerprint(track, fingerprint, new ModelReference<string>($"{track.Reference.Id}:{mediaType}:{fingerprint.SequenceNumber}"));
        }

        private static int Votes(int[] query, int[] stored)
        {
            int votes = 0;
            for (int i = 0; i < Math.Min(query.Length, stored.Length); i++)
            {
                votes += query[i] == stored[i] ? 1 : 0;
            }

            return votes;
        }

        private sealed class StoredTrack
        {
            public StoredTrack(ModelReference<uint> reference) => this.Reference = reference;

            public ModelReference<uint> Reference { get; }

            public TrackInfo Info { get; set; }

            public Dictionary<MediaType, Hashes> Hashes { get; } = new Dictionary<MediaType, Hashes>();
        }

        private sealed record StoredFingerprint(StoredTrack Track, HashedFingerprint Fingerprint, IModelReference Reference);
    }
}
