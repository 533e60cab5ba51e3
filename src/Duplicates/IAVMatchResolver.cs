namespace SoundFingerprinting.Alsavio.Duplicates
{
    using System.Threading.Tasks;

    using SoundFingerprinting.Data;

    /// <summary>
    ///    Resolves hashes of a completed stream match
    /// </summary>
    public interface IAVMatchResolver
    {
        /// <summary>
        /// The media type selects which hashes are resolved for the match.
        /// </summary>
        Task<AVHashes> Resolve(CompletedStreamMatch match, MediaType mediaType);
    }
}
