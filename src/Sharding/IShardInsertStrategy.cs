namespace SoundFingerprinting.Alsavio.Sharding
{
    /// <summary>
    ///  Chooses the shard the next track is inserted into.
    /// </summary>
    public interface IShardInsertStrategy
    {
        /// <summary>
        /// Must return an index within the shard array passed to its factory.
        /// </summary>
        int GetNextInsertIndex();
    }
}
