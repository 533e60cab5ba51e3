namespace SoundFingerprinting.Alsavio.Sharding
{
    using System;
    using System.Linq;

    /// <summary>
    ///  Balanced sharding insert strategy.
    /// </summary>
    public class LoadShardInsertStrategy : IShardInsertStrategy
    {
        private readonly IModelService[] shards;

        /// <summary>
        ///  Initializes new instance of the <see cref="LoadShardInsertStrategy"/> class.
        /// </summary>
        /// <param name="shards">
        ///  Shards which are used to store and route information.
        /// </param>
        public LoadShardInsertStrategy(IModelService[] shards)
        {
            if (shards == null)
            {
                throw new ArgumentNullException(nameof(shards));
            }

            // An empty array is refused, so First() in GetNextInsertIndex always has an element.
            if (shards.Length < 1)
            {
                throw new ArgumentException("Need at least one shard", nameof(shards));
            }

            this.shards = shards;
        }

        /// <summary>
        ///  Gets the least occupied <see cref="IModelService"/>.
        /// </summary>
        /// <returns>
        ///  Least occupied model service.
        /// </returns>
        public int GetNextInsertIndex()
        {
            // The index is attached before AsParallel so Item2 is the position in the shards
            // array. Each call sums SubFingerprintsCount over every Info entry of every shard.
            return this.shards
                .Select((shard, index) => new Tuple<IModelService, int>(shard, index))
                .AsParallel()
                .OrderBy(tuple => tuple.Item1.Info.Sum(info => info.SubFingerprintsCount))
                .First()
                .Item2;
        }
    }
}
