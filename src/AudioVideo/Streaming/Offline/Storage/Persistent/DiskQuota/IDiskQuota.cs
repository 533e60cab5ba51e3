/*
 * Tells whether a disk quota is exceeded.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.Persistent.DiskQuota
{
    internal interface IDiskQuota
    {
        bool IsExceeded { get; }
    }
}
