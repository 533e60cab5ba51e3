/*
 * Queries with fingerprint hashes and returns a query result.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Query
{
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Query;

    public interface IAVQueryFingerprintService
    {
        QueryResult Query(Hashes fingerprints);
    }
}
