namespace SoundFingerprinting.Alsavio.Sharding
{
    using System;
    using System.Collections.Generic;

    using global::SoundFingerprinting.Configuration;
    using global::SoundFingerprinting.Data;
    using global::SoundFingerprinting.DAO;
    using global::SoundFingerprinting.DAO.Data;
    using global::SoundFingerprinting.LCS;
    using System.Linq;

    /// <summary>
    ///  Service which reads/writes to horizontally scaled shards of the database.
    /// </summary>
    public class ShardingModelService : IModelService, IQueryService
    {
        /// <summary>
        /// Shard order matters: the index becomes the prefix of every compound reference this
        /// service returns.
        /// </summary>
        private readonly IModelService[] shards;
        private readonly IShardInsertStrategy insertStrategy;

        private bool disposed;

        /// <summary>
        ///  Initializes a new instance of the <see cref="ShardingModelService"/> class.
        /// </summary>
        /// <param name="shards"> The shards </param>
        /// <param name="insertStrategyFactory"> The sharding strategy </param>
        public ShardingModelService(IEnumerable<IModelService> shards, Func<IModelService[], IShardInsertStrategy> insertStrategyFactory)
        {
            if (shards == null)
            {
                throw new ArgumentNullException(nameof(shards));
            }

            if (insertStrategyFactory == null)
            {
                throw new ArgumentNullException(nameof(insertStrategyFactory));
            }

            // An array argument is used as is rather than copied.
            this.shards = shards as IModelService[] ?? shards.ToArray();

            if (!this.shards.Any())
            {
                throw new ArgumentException("At least one shard is required", nameof(shards));
            }

            // The factory receives the same array this service indexes into.
            this.insertStrategy = insertStrategyFactory(this.shards);

            if (this.insertStrategy == null)
            {
                throw new ArgumentException("Insert strategy factory returned null");
            }
        }

        /// <summary>
        ///  Finalizes an instance of the <see cref="ShardingModelService"/> class.
        /// </summary>
        ~ShardingModelService()
        {
            // Passes false, so shards are disposed only by an explicit Dispose call.
            this.Dispose(false);
        }

        /// <summary>
        ///  Gets model service info, statistics about hashes stored per model
        /// </summary>
        public IEnumerable<ModelServiceInfo> Info => shards.SelectMany(sh => sh.Info);

        /// <summary>
        ///  Insert hashes for a specific model
        /// </summary>
        /// <param name="trackInfo">
        /// <see cref="TrackInfo"/>
        /// </param>
        /// <param name="avHashes">
        /// <see cref="AVHashes"/>
        /// </param>
        public void Insert(TrackInfo trackInfo, AVHashes avHashes)
        {
            if (trackInfo == null)
            {
                throw new ArgumentNullException(nameof(trackInfo));
            }

            if (avHashes == null)
            {
                throw new ArgumentNullException(nameof(avHashes));
            }

            // The strategy must return an index in [0, shard count).
            var nextInsertIndex = this.insertStrategy.GetNextInsertIndex();
            this.shards[nextInsertIndex].Insert(trackInfo, avHashes);
        }

        /// <summary>
        ///  Update track info in the underlying database.
        /// </summary>
        /// <param name="trackInfo"> <see cref="TrackInfo"/></param>
        public void UpdateTrack(TrackInfo trackInfo) => this.shards.AsParallel().ForAll(sh => sh.UpdateTrack(trackInfo));

        /// <summary>
        ///  Reads track info by an id.
        /// </summary>
        /// <param name="id">
        ///  Id corresponding to <see cref="TrackInfo"/>  
        /// </param>
        /// <returns>
        /// <see cref="TrackInfo"/>
        /// </returns>
        public TrackInfo ReadTrackById(string id) =>
            this.shards.AsParallel().Select(sh => sh.ReadTrackById(id)).FirstOrDefault(d => d != null);

        /// <summary>
        ///  Reads Track Ids.
        /// </summary>
        /// <returns>
        ///  Collection of distinct track ids
        /// </returns>
        public IEnumerable<string> GetTrackIds()
            => new HashSet<string>(this.shards.AsParallel().SelectMany((sh, index) => sh.GetTrackIds()));

        /// <summary>
        /// Returns the first shard result with non-empty audio or video, or AVHashes.Empty when no
        /// shard has any.
        /// </summary>
        public AVHashes ReadHashesByTrackId(string trackId) =>
            this.shards.AsParallel().Select(sh => sh.ReadHashesByTrackId(trackId)).FirstOrDefault(d =>
                (d.Audio?.IsEmpty == false) || (d.Video?.IsEmpty == false)) ?? AVHashes.Empty;

        /// <summary>
        ///  Queries hashes in the underlying database, for a specific query configuration. Potentially quite slow.
        /// </summary>
        /// <param name="hashes">
        ///  <see cref="Hashes"/>
        /// </param>
        /// <param name="config">
        ///  Query configuration
        /// </param>
        /// <returns>
        ///  Candidates for the query hashes optimized to return sequence gaps and coverage
        /// </returns>
        public Candidates QueryEfficiently(Hashes hashes, QueryConfiguration config)
        {
            // Indexed Select keeps each shard's position, which becomes the prefix of its track
            // references.
            var candidates = this.shards.AsParallel().Select((sh, index) => (Index: index, Candidates: sh.QueryEfficiently(hashes, config))).ToList();
            var resultCandidates = new Candidates();
            foreach (var candidate in candidates)
            {
                foreach (var matchesForTrack in candidate.Candidates.GetMatches())
                {
                    // Prefixing lets ReadTracksByReferences route each reference back to the shard
                    // that produced it.
                    resultCandidates.AddMatchesForTrack(new CompoundModelReference<int>(candidate.Index, matchesForTrack.Key), matchesForTrack.Value.ToArray());
                }
            }

            return resultCandidates;
        }

        /// <summary>
        ///  Read tracks by reference.
        /// </summary>
        /// <param name="references">
        /// Collection of <see cref="IModelReference"/>
        /// </param>
        /// <returns>
        /// Collection of <see cref="TrackData"/>
        /// </returns>
        public IEnumerable<TrackData> ReadTracksByReferences(IEnumerable<IModelReference> references)
        {
            // Materialized because it is enumerated twice.
            var refs = references as IList<IModelReference> ?? references.ToList();
            // Distinct avoids asking a shard twice for one track; each group is sent to its shard
            // with unwrapped references.
            var data =
                refs
                    .Distinct()
                    .Select(ToCompoundRef)
                    .GroupBy(cr => cr.Prefix)
                    .AsParallel()
                    .SelectMany(g =>
                        this.shards[g.Key].ReadTracksByReferences(g.Select(cr => cr.Reference)).Select(d => AddShardIndex(d, g.Key))
                    )
                    .ToDictionary(d => d.TrackReference, d => d);

            // Output follows input order and repeats duplicates. Lookup needs the re-prefixed
            // reference to equal the input one; a reference with no returned track throws
            // KeyNotFoundException.
            return refs.Select(r => data[r]).ToList();
        }

        /// <summary>
        ///  Query the underlying database with a set of hashes and parameters specified in <see cref="QueryConfiguration"/>.
        /// </summary>
        /// <param name="hashes">
        /// <see cref="Hashes"/>
        /// </param>
        /// <param name="config">
        /// <see cref="QueryConfiguration"/> for a specific query
        /// </param>
        /// <returns>
        /// Collection of <see cref="SubFingerprintData"/> in the database <see cref="QueryConfiguration"/>
        /// </returns>
        public IEnumerable<SubFingerprintData> Query(Hashes hashes, QueryConfiguration config) =>
            this.shards.AsParallel().SelectMany((sh, index) =>
                sh.Query(hashes, config).Select(d => AddShardIndex(d, index))).ToList();

        /// <summary>
        ///  Deletes a track by id
        /// </summary>
        /// <param name="trackId">
        /// Id of the track
        /// </param>
        public void DeleteTrack(string trackId)
        {
            // A track may live in any shard, so the delete goes to all of them, one after another.
            foreach (var shard in this.shards)
            {
                shard.DeleteTrack(trackId);
            }
        }

        private CompoundModelReference<int> ToCompoundRef(IModelReference modelReference)
        {
            // Only references produced by this service are accepted.
            if (!(modelReference is CompoundModelReference<int> compoundReference))
            {
                throw new ArgumentException("CompoundModelReference<int> expected", nameof(modelReference));
            }

            // E.g. with 3 shards the valid prefixes are 0 to 2.
            if (0 > compoundReference.Prefix || compoundReference.Prefix >= this.shards.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(modelReference),
                    $"Shard index {compoundReference.Prefix} is out of bounds [0-{this.shards.Length - 1}] for {compoundReference}");
            }

            return compoundReference;
        }

        private static SubFingerprintData AddShardIndex(SubFingerprintData data, int shardIndex)
        {
            // Both references are prefixed so subfingerprints map back to their shard.
            var trackReference = new CompoundModelReference<int>(shardIndex, data.TrackReference);
            var subFingerprintReference = new CompoundModelReference<int>(shardIndex, data.SubFingerprintReference);
            return new SubFingerprintData(
                data.Hashes, data.SequenceNumber, data.SequenceAt, subFingerprintReference, trackReference);
        }

        private static TrackData AddShardIndex(TrackData data, int shardIndex)
        {
            var trackReference = new CompoundModelReference<int>(shardIndex, data.TrackReference);
            return new TrackData(data.Id, data.Artist, data.Title, data.Length, trackReference, data.MetaFields, data.MediaType);
        }

        /// <summary>
        ///  Dispose.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///  Dispose (implementation detail).
        /// </summary>
        /// <param name="disposing">
        /// Indicates whether all resources should be disposed
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls are no-ops.
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                this.shards.AsParallel().ForAll(shard =>
                {
                    // Shards that do not implement IDisposable are skipped.
                    if (shard is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                });
            }

            this.disposed = true;
        }
    }
}
