/*
 * Hands out a new `EmptyOfflineStorage` for every request, ignoring the client and stream ids.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage
{
    using SoundFingerprinting.Configuration;

    public class EmptyOfflineStorageFactory : IOfflineStorageFactory
    {
        public IOfflineStorage GetOfflineStorage(string clientId, string streamId) => new EmptyOfflineStorage();
    }
}
