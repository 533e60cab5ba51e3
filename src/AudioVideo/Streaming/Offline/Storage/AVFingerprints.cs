/*
 * Converts between the in-memory `AVHashes` form and a flat protobuf-serializable record of one
 * capture, so that a capture can be written to and read back from storage. `FromAvHashes` flattens
 * the audio and video `Hashes` into plain fields, and `ToAvHashes` rebuilds them. Either side may
 * be missing: it is stored as an empty fingerprint list with zero length and offset and a relative
 * time of `DateTime.MinValue`. On the way back, that minimum value is replaced by `CaptureTime`.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using SoundFingerprinting.Data;
    using global::ProtoBuf;

    /// <summary>
    ///  Simple serializable data object holding the audio and video fingerprints of a stream capture
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public class AVFingerprints
    {
        public AVFingerprints(string stationId, DateTime captureTime, string sourcePath, IEnumerable<HashedFingerprint> audio, double audioTrackLength, IEnumerable<HashedFingerprint> video, double videoTrackLength, AVFingerprintingTime stats, double audioTimeOffset, double videoTimeOffset, DateTime audioRelativeTo, DateTime videoRelativeTo)
        {
            StationId = stationId;
            CaptureTime = captureTime;
            SourcePath = sourcePath;
            Audio = audio;
            AudioTrackLength = audioTrackLength;
            Video = video;
            VideoTrackLength = videoTrackLength;
            Stats = stats;
            AudioTimeOffset = audioTimeOffset;
            VideoTimeOffset = videoTimeOffset;
            AudioRelativeTo = audioRelativeTo;
            VideoRelativeTo = videoRelativeTo;
        }

        /// <summary>
        /// The `ProtoMember` numbers are the on-wire field tags, so they must stay the same for
        /// previously written data to remain readable.
        /// </summary>
        [ProtoMember(1)]
        public string StationId { get; }

        [ProtoMember(2)]
        public DateTime CaptureTime { get; }

        [ProtoMember(3)]
        public string SourcePath { get; }

        [ProtoMember(4)]
        public IEnumerable<HashedFingerprint> Audio { get; }

        [ProtoMember(5)]
        public IEnumerable<HashedFingerprint> Video { get; }

        [ProtoMember(6)]
        public AVFingerprintingTime Stats { get; }

        [ProtoMember(7)]
        public double AudioTrackLength { get; }

        [ProtoMember(8)]
        public double VideoTrackLength { get; }

        [ProtoMember(9)]
        public double AudioTimeOffset { get; }

        [ProtoMember(10)]
        public double VideoTimeOffset { get; }

        /// <summary>
        /// Nullable because a deserialized record may carry no value here; `ToAvHashes` treats null
        /// the same as `DateTime.MinValue`.
        /// </summary>
        [ProtoMember(11)]
        public DateTime? AudioRelativeTo { get; }

        [ProtoMember(12)]
        public DateTime? VideoRelativeTo { get; }

        /// <summary>
        /// The `o` round-trip format keeps the full-precision capture time in the text.
        /// </summary>
        public override string ToString() => $"{this.StationId}@{this.CaptureTime:o}";

        public AVHashes ToAvHashes()
        {
            // A missing relative time (null or `MinValue`) falls back to `CaptureTime`, which
            // `FromAvHashes` took from the video side when present, otherwise from the audio side.
            var audioRelativeTo = (AudioRelativeTo == null || AudioRelativeTo == DateTime.MinValue) ? CaptureTime : AudioRelativeTo.Value;
            var videoRelativeTo = (VideoRelativeTo == null || VideoRelativeTo == DateTime.MinValue) ? CaptureTime : VideoRelativeTo.Value;

            // A null fingerprint list becomes an empty sequence, so an absent track still produces
            // a `Hashes` object with the source path and station id, shifted by the stored offset.
            var audio = new Hashes(
                Audio ?? Enumerable.Empty<HashedFingerprint>(),
                AudioTrackLength,
                MediaType.Audio,
                audioRelativeTo,
                new[] { SourcePath },
                StationId).WithTimeOffset(AudioTimeOffset);

            var video = new Hashes(
                Video ?? Enumerable.Empty<HashedFingerprint>(),
                VideoTrackLength,
                MediaType.Video,
                videoRelativeTo,
                new[] { SourcePath },
                StationId).WithTimeOffset(VideoTimeOffset);
            return new AVHashes(audio, video, Stats);
        }

        public static AVFingerprints FromAvHashes(AVHashes avHashes)
        {
            // Prefers the audio stream id and falls through to video only when audio is absent or
            // has no id; it throws only if neither yields one.
            var streamId = avHashes.Audio?.StreamId ?? avHashes.Video?.StreamId ?? throw new ArgumentException("AVHashes have an empty StreamId", nameof(avHashes));
            // The capture time comes from video's `RelativeTo` when video exists, otherwise from
            // audio's; with both sides null it throws.
            var captureTime = avHashes.Video?.RelativeTo ?? (avHashes.Audio ?? throw new ArgumentException("Both audio and video relative to parameter is null", nameof(avHashes))).RelativeTo;
            // Takes the first origin of audio, then video, and uses an empty string if neither has
            // one.
            var sourcePath = avHashes.Audio?.Origins.FirstOrDefault() ?? avHashes.Video?.Origins.FirstOrDefault() ?? string.Empty;

            // `ToList` materializes the fingerprints so the record holds a concrete list rather
            // than a lazy view of the `Hashes`.
            var audio = avHashes.Audio?.ToList() ?? Enumerable.Empty<HashedFingerprint>();
            var video = avHashes.Video?.ToList() ?? Enumerable.Empty<HashedFingerprint>();

            var audioTrackLength = avHashes.Audio?.DurationInSeconds ?? default;
            var videoTrackLength = avHashes.Video?.DurationInSeconds ?? default;

            var audioTimeOffset = avHashes.Audio?.TimeOffset ?? default;
            var videoTimeOffset = avHashes.Video?.TimeOffset ?? default;

            // A missing side is stored with `MinValue`. For example, video-only hashes relative to
            // time T give audio length 0, offset 0 and `MinValue`, and `ToAvHashes` later restores
            // that audio as empty hashes relative to T.
            return new AVFingerprints(streamId, captureTime, sourcePath, audio, audioTrackLength, video, videoTrackLength, avHashes.FingerprintingTime, audioTimeOffset, videoTimeOffset, avHashes.Audio?.RelativeTo ?? DateTime.MinValue, avHashes.Video?.RelativeTo ?? DateTime.MinValue);
        }
    }
}
