/*
 * Gets the offline storage for a pair of client id and stream id.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage
{
    using SoundFingerprinting.Configuration;

    public interface IOfflineStorageFactory
    {
        IOfflineStorage GetOfflineStorage(string clientId, string streamId);
    }
}
