/*
 * Adds offline storage, delay strategy, backoff policy and a stored-query delay range to the base
 * query configuration. The default subclass fills in concrete values.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Config;

using SoundFingerprinting.Command;
using SoundFingerprinting.Configuration;

public abstract class AVStreamingQueryConfiguration : DefaultAVQueryConfiguration
{
    /// <summary>
    /// The base class leaves this null unless a subclass assigns it.
    /// </summary>
    public OfflineStorageConfiguration OfflineStorage { get; set; }

    public IDelayStrategy DelayStrategy { get; set; } = new RandomDelayStrategy(1, 5);

    public IBackoffPolicy BackoffPolicy { get; set; } = new RandomExponentialBackoffPolicy();

    public double MinStoredQueryDelay { get; set; }

    public double MaxStoredQueryDelay { get; set; }
}

public class DefaultAVStreamingQueryConfiguration : AVStreamingQueryConfiguration
{
    public DefaultAVStreamingQueryConfiguration()
    {
        // The path is relative. A quota of uint.MaxValue leaves the file count effectively
        // unbounded.
        OfflineStorage = new OfflineStorageConfiguration()
        {
            Path = "offline-storage",
            FileCountQuota = uint.MaxValue,
        };

        MinStoredQueryDelay = 1;
        MaxStoredQueryDelay = 5;
    }
}
