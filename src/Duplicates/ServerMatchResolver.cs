namespace SoundFingerprinting.Alsavio.Duplicates
{
    using System.Threading.Tasks;

    using SoundFingerprinting.Data;

    /// <summary>
    ///    Class that resolves hashed fingerprints from a stream, from the server to which we are also streaming
    /// </summary>
    public class ServerMatchResolver : IAVMatchResolver
    {
        private readonly IStreamingContentHashesResolver repeatingContentSearcher;

        public ServerMatchResolver(IStreamingContentHashesResolver repeatingContentSearcher)
        {
            this.repeatingContentSearcher = repeatingContentSearcher;
        }

        /// <summary>
        ///    Resolve <see cref="Hashes"/> of the match
        /// </summary>
        /// <param name="match">Stream ID match from which fingerprints should be extracted</param>
        /// <param name="mediaType">Media type</param>
        /// <returns> <see cref="AVHashes"/> </returns>
        public Task<AVHashes> Resolve(CompletedStreamMatch match, MediaType mediaType)
        {
            // Hashes are fetched synchronously; the length is narrowed to float seconds.
            var hashes = this.repeatingContentSearcher.GetHashesFromStream(match.StreamId, match.Start, (float)match.Length.TotalSeconds, mediaType);
            // Wraps the already computed result, so nothing runs asynchronously.
            return Task.FromResult(hashes);
        }
    }
}
