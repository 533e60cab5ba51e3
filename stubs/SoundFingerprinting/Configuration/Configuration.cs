// Stands in for the SoundFingerprinting core library: fingerprint, query and real-time configurations (SoundFingerprinting.Configuration).
namespace SoundFingerprinting.Configuration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    using SoundFingerprinting.Command;
    using SoundFingerprinting.Configuration.Frames;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.LCS;
    using SoundFingerprinting.Query;

    public class HashingConfig
    {
        public int Width { get; set; }

        public int Height { get; set; }
    }

    public class FingerprintConfiguration
    {
        public double FingerprintLengthInSeconds { get; set; }

        /// <summary>Gets or sets the audio samples between fingerprint starts.</summary>
        public int Stride { get; set; }

        public HashingConfig HashingConfig { get; set; }
    }

    /// <summary>Audio: 5512 Hz, fingerprints every 1/8 s spanning 4 + 1 spectrum frames of 2048 samples.</summary>
    public class DefaultFingerprintConfiguration : FingerprintConfiguration
    {
        public DefaultFingerprintConfiguration()
        {
            // Here a fingerprint spans 4804 samples, about 0.87 s at 5512 Hz, while the library's
            // default spans 8192 samples (128 spectrum frames), about 1.49 s.
            this.FingerprintLengthInSeconds = 4804d / 5512;
            // Stride is a plain sample count in this stub, 5512 / 8 = 689, whereas the library
            // types it as an IStride object whose default is a static stride of 512 samples.
            this.Stride = 5512 / 8;
            // This stub's HashingConfig carries only Width and Height, and its audio hashing never
            // reads them; the library's HashingConfig also sets the number of LSH tables and of
            // min-hashes per table.
            this.HashingConfig = new HashingConfig { Width = 32, Height = 8 };
        }
    }

    /// <summary>Video: one fingerprint per frame at 30 fps, original points of 128x72 grey pixels.</summary>
    public class DefaultVideoFingerprintConfiguration : FingerprintConfiguration
    {
        public DefaultVideoFingerprintConfiguration()
        {
            this.FingerprintLengthInSeconds = 1d / 30;
            this.HashingConfig = new HashingConfig { Width = 128, Height = 72 };
        }
    }

    public class AVFingerprintConfiguration
    {
        public FingerprintConfiguration Audio { get; set; } = new DefaultFingerprintConfiguration();

        public FingerprintConfiguration Video { get; set; } = new DefaultVideoFingerprintConfiguration();

        public AVTrackReadConfiguration TrackReadConfiguration { get; set; } = new AVTrackReadConfiguration();

        public AVTrackReadConfiguration GetTrackReadConfiguration() => this.TrackReadConfiguration;
    }

    public class DefaultAVFingerprintConfiguration : AVFingerprintConfiguration
    {
    }

    public class QueryConfiguration
    {
        public int ThresholdVotes { get; set; }

        public double PermittedGap { get; set; }

        public int MaxTracksToReturn { get; set; } = 25;

        public QueryPathReconstructionStrategyType QueryPathReconstructionStrategy { get; set; }

        public FingerprintConfiguration FingerprintConfiguration { get; set; }

        public IDictionary<string, string> YesMetaFieldsFilter { get; set; } = new Dictionary<string, string>();

        public IDictionary<string, string> NoMetaFieldsFilter { get; set; } = new Dictionary<string, string>();
    }

    public class DefaultQueryConfiguration : QueryConfiguration
    {
        public DefaultQueryConfiguration()
        {
            this.ThresholdVotes = 4;
            this.PermittedGap = 2;
            this.QueryPathReconstructionStrategy = QueryPathReconstructionStrategyType.SingleBestPath;

            // a query starts anywhere in a track: its fingerprints come 8 times as often, so that some line up with the track's
            this.FingerprintConfiguration = new DefaultFingerprintConfiguration { Stride = 5512 / 64 };
        }
    }

    public class VideoQueryConfiguration : QueryConfiguration
    {
        public StructuralSimilarityFilterConfiguration StructuralSimilarityFilterConfiguration { get; set; } = new StructuralSimilarityFilterConfiguration();
    }

    public class DefaultVideoQueryConfiguration : VideoQueryConfiguration
    {
        public DefaultVideoQueryConfiguration()
        {
            this.ThresholdVotes = 4;
            this.PermittedGap = 1;
            this.QueryPathReconstructionStrategy = QueryPathReconstructionStrategyType.SingleBestPath;
            this.FingerprintConfiguration = new DefaultVideoFingerprintConfiguration();
        }
    }

    public class AVQueryConfiguration
    {
        public QueryConfiguration Audio { get; set; }

        public VideoQueryConfiguration Video { get; set; }

        public AVTrackReadConfiguration TrackReadConfiguration { get; set; } = new AVTrackReadConfiguration();

        public AVFingerprintConfiguration FingerprintConfiguration => new AVFingerprintConfiguration
        {
            Audio = this.Audio.FingerprintConfiguration,
            Video = this.Video.FingerprintConfiguration,
            TrackReadConfiguration = this.TrackReadConfiguration
        };
    }

    public class DefaultAVQueryConfiguration : AVQueryConfiguration
    {
        public DefaultAVQueryConfiguration()
        {
            this.Audio = new DefaultQueryConfiguration();
            this.Video = new DefaultVideoQueryConfiguration();
        }
    }

    public class RealtimeQueryConfiguration
    {
        public AVQueryConfiguration QueryConfiguration { get; set; } = new DefaultAVQueryConfiguration();

        public Action<AVQueryResult> SuccessCallback { get; set; } = _ => { };

        public Action<Exception, AVHashes> ErrorCallback { get; set; } = (_, _) => { };

        public IRealtimeResultEntryFilter ResultEntryFilter { get; set; } = new CompletedRealtimeMatchResultEntryFilter();

        public IRealtimeResultEntryFilter OngoingResultEntryFilter { get; set; } = new OngoingRealtimeResultEntryFilter(0.2, 5);

        public IOfflineStorage OfflineStorage { get; set; } = new EmptyOfflineStorage();

        public IDelayStrategy DelayStrategy { get; set; } = new RandomDelayStrategy(1, 5);

        public IBackoffPolicy ErrorBackoffPolicy { get; set; } = new RandomExponentialBackoffPolicy();
    }

    /// <summary>Keeps fingerprints that could not be queried, ordered by the time they are relative to.</summary>
    public interface IOfflineStorage : IEnumerable<AVHashes>
    {
        void Add(AVHashes avHashes);

        bool Contains(DateTime captureTime);

        bool Contains(AVHashes avHashes);

        AVHashes? Get(DateTime captureTime);

        void Remove(AVHashes avHashes);
    }

    public class EmptyOfflineStorage : IOfflineStorage
    {
        public void Add(AVHashes avHashes)
        {
        }

        public bool Contains(DateTime captureTime) => false;

        public bool Contains(AVHashes avHashes) => false;

        public AVHashes? Get(DateTime captureTime) => null;

        public void Remove(AVHashes avHashes)
        {
        }

        public IEnumerator<AVHashes> GetEnumerator() => Enumerable.Empty<AVHashes>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
