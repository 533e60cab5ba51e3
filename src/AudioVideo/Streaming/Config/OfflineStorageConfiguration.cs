/*
 * Holds the folder path and file-count quota for offline storage.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Config;

public class OfflineStorageConfiguration
{
    public string Path { get; set; }

    public uint FileCountQuota { get; set; }
}
