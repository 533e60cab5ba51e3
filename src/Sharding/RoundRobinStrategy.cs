namespace SoundFingerprinting.Alsavio.Sharding
{
    using System;

    /// <summary>
    ///  Round robin strategy.
    /// </summary>
    public class RoundRobinStrategy : IShardInsertStrategy
    {
        private readonly int count;

        /// <summary>
        /// Starts at -1 so the first call returns 0.
        /// </summary>
        private int index = -1;

        /// <summary>
        ///  Initializes a new instance of the <see cref="RoundRobinStrategy"/> class.
        /// </summary>
        /// <param name="count">
        ///  Number of shards.
        /// </param>
        public RoundRobinStrategy(int count)
        {
            if (count < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "At least one is expected");
            }

            this.count = count;
        }

        /// <summary>
        ///  Gets the next insert index.
        /// </summary>
        /// <returns>
        ///  The index.
        /// </returns>
        public int GetNextInsertIndex()
        {
            // Cycles through 0 to count-1, for example 0, 1, 2, 0 for count 3. The index never
            // passes count-1, so it never overflows.
            return index = (index + 1) % count;
        }
    }
}
