/*
 * Every call returns a new, independent in-memory storage, so nothing added through one instance
 * is visible through another.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.InMemory
{
    using SoundFingerprinting.Configuration;

    public class InMemoryOfflineStorageFactory : IOfflineStorageFactory
    {
        public IOfflineStorage GetOfflineStorage(string clientId, string streamId) => new InMemoryFingerprintStorage();
    }
}
