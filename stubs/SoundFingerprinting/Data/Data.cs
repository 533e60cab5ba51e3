// Stands in for the SoundFingerprinting core library: data types (hashes, tracks, frames) of SoundFingerprinting.Data.
namespace SoundFingerprinting.Data
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    using ProtoBuf;

    using SoundFingerprinting.Audio;
    using SoundFingerprinting.LCS;
    using SoundFingerprinting.Video;

    [Flags]
    public enum MediaType
    {
        Audio = 1,
        Video = 2,
        AudioVideo = Audio | Video,
        AudioAndVideo = AudioVideo,
        Any = AudioVideo | 4
    }

    [ProtoContract(SkipConstructor = true)]
    public class HashedFingerprint
    {
        [ProtoMember(1, IsPacked = true)]
        private int[] hashBins;

        [ProtoMember(4)]
        private byte[] originalPoint;

        public HashedFingerprint(int[] hashBins, uint sequenceNumber, float startsAt, byte[] originalPoint = null)
        {
            this.hashBins = hashBins;
            this.SequenceNumber = sequenceNumber;
            this.StartsAt = startsAt;
            this.originalPoint = originalPoint;
        }

        public int[] HashBins => this.hashBins ?? Array.Empty<int>();

        [ProtoMember(2)]
        public uint SequenceNumber { get; private set; }

        [ProtoMember(3)]
        public float StartsAt { get; private set; }

        public byte[] OriginalPoint => this.originalPoint ?? Array.Empty<byte>();

        public override string ToString() => $"HashedFingerprint[{this.SequenceNumber}@{this.StartsAt:0.000}]";
    }

    [ProtoContract(SkipConstructor = true, IgnoreListHandling = true)]
    public class Hashes : IEnumerable<HashedFingerprint>
    {
        [ProtoMember(1)]
        private List<HashedFingerprint> fingerprints;

        [ProtoMember(2)]
        private List<string> origins;

        [ProtoMember(6)]
        private string streamId;

        public Hashes(IEnumerable<HashedFingerprint> fingerprints, double durationInSeconds, MediaType mediaType, DateTime relativeTo, IEnumerable<string> origins, string streamId = "", double timeOffset = 0)
        {
            this.fingerprints = (fingerprints ?? Enumerable.Empty<HashedFingerprint>()).OrderBy(f => f.SequenceNumber).ToList();
            this.DurationInSeconds = durationInSeconds;
            this.MediaType = mediaType;
            this.RelativeTo = relativeTo;
            this.origins = (origins ?? Enumerable.Empty<string>()).ToList();
            this.streamId = streamId;
            this.TimeOffset = timeOffset;
        }

        [ProtoMember(3)]
        public double DurationInSeconds { get; private set; }

        [ProtoMember(4)]
        public MediaType MediaType { get; private set; }

        [ProtoMember(5)]
        public DateTime RelativeTo { get; private set; }

        [ProtoMember(7)]
        public double TimeOffset { get; private set; }

        public string StreamId => this.streamId ?? string.Empty;

        public IEnumerable<string> Origins => this.origins ?? Enumerable.Empty<string>();

        public int Count => this.fingerprints?.Count ?? 0;

        public bool IsEmpty => this.Count == 0;

        public static Hashes GetEmpty(MediaType mediaType) => new Hashes(Enumerable.Empty<HashedFingerprint>(), 0, mediaType, DateTime.MinValue, Enumerable.Empty<string>());

        public Hashes WithTimeOffset(double timeOffset) => new Hashes(this, this.DurationInSeconds, this.MediaType, this.RelativeTo, this.Origins, this.StreamId, timeOffset);

        public Hashes WithRelativeTo(DateTime relativeTo) => new Hashes(this, this.DurationInSeconds, this.MediaType, relativeTo, this.Origins, this.StreamId, this.TimeOffset);

        public Hashes WithStreamId(string id) => new Hashes(this, this.DurationInSeconds, this.MediaType, this.RelativeTo, this.Origins, id, this.TimeOffset);

        public Hashes WithOrigin(string origin) => new Hashes(this, this.DurationInSeconds, this.MediaType, this.RelativeTo, new[] { origin }, this.StreamId, this.TimeOffset);

        /// <summary>Fingerprints starting within [startsAt, startsAt + length) seconds, re-based to start at zero.</summary>
        public Hashes GetRange(double startsAt, float length)
        {
            var range = this.Where(f => f.StartsAt >= startsAt - 1e-4 && f.StartsAt < startsAt + length - 1e-4).ToList();
            uint first = range.Any() ? range[0].SequenceNumber : 0;
            var rebased = range.Select(f => new HashedFingerprint(f.HashBins, f.SequenceNumber - first, (float)(f.StartsAt - startsAt), f.OriginalPoint));
            double duration = Math.Max(0, Math.Min(length, this.DurationInSeconds - startsAt));
            return new Hashes(rebased, duration, this.MediaType, this.RelativeTo.AddSeconds(startsAt), this.Origins, this.StreamId, this.TimeOffset);
        }

        public IEnumerator<HashedFingerprint> GetEnumerator() => (this.fingerprints ?? new List<HashedFingerprint>()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        public override string ToString() => $"Hashes[{this.MediaType}, {this.Count} fingerprints, {this.DurationInSeconds:0.00}s, {this.RelativeTo:O}, {this.StreamId}]";
    }

    [ProtoContract(SkipConstructor = true)]
    public class AVFingerprintingTime
    {
        public AVFingerprintingTime(double audioMilliseconds, double videoMilliseconds)
        {
            this.AudioMilliseconds = audioMilliseconds;
            this.VideoMilliseconds = videoMilliseconds;
        }

        [ProtoMember(1)]
        public double AudioMilliseconds { get; private set; }

        [ProtoMember(2)]
        public double VideoMilliseconds { get; private set; }

        public static AVFingerprintingTime Zero() => new AVFingerprintingTime(0, 0);
    }

    [ProtoContract(SkipConstructor = true)]
    public class AVHashes
    {
        [ProtoMember(3)]
        private AVFingerprintingTime fingerprintingTime;

        public AVHashes(Hashes audio, Hashes video, AVFingerprintingTime fingerprintingTime = null)
        {
            this.Audio = audio;
            this.Video = video;
            this.fingerprintingTime = fingerprintingTime;
        }

        public static AVHashes Empty => new AVHashes(null, null);

        [ProtoMember(1)]
        public Hashes Audio { get; private set; }

        [ProtoMember(2)]
        public Hashes Video { get; private set; }

        public AVFingerprintingTime FingerprintingTime => this.fingerprintingTime ?? AVFingerprintingTime.Zero();

        public bool IsEmpty => (this.Audio?.IsEmpty ?? true) && (this.Video?.IsEmpty ?? true);

        public DateTime RelativeTo => this.Audio is { IsEmpty: false } ? this.Audio.RelativeTo : this.Video?.RelativeTo ?? this.Audio?.RelativeTo ?? DateTime.MinValue;

        public void Deconstruct(out Hashes audio, out Hashes video)
        {
            audio = this.Audio;
            video = this.Video;
        }

        public override string ToString() => $"AVHashes[{this.Audio}, {this.Video}]";
    }

    [ProtoContract(SkipConstructor = true)]
    public class TrackInfo
    {
        [ProtoMember(4)]
        private Dictionary<string, string> metaFields;

        public TrackInfo(string id, string title, string artist, IDictionary<string, string> metaFields = null, MediaType mediaType = MediaType.Audio)
        {
            this.Id = id;
            this.Title = title;
            this.Artist = artist;
            this.metaFields = new Dictionary<string, string>(metaFields ?? new Dictionary<string, string>());
            this.MediaType = mediaType;
        }

        [ProtoMember(1)]
        public string Id { get; private set; }

        [ProtoMember(2)]
        public string Title { get; private set; }

        [ProtoMember(3)]
        public string Artist { get; private set; }

        public IDictionary<string, string> MetaFields => this.metaFields ??= new Dictionary<string, string>();

        [ProtoMember(5)]
        public MediaType MediaType { get; private set; }

        public override string ToString() => $"TrackInfo[{this.Id}, {this.Title}, {this.Artist}, {this.MediaType}]";
    }

    public class QueryMatch
    {
        public QueryMatch(string queryMatchId, TrackInfo track, Coverage coverage, DateTime matchedAt)
        {
            this.QueryMatchId = queryMatchId;
            this.Track = track;
            this.Coverage = coverage;
            this.MatchedAt = matchedAt;
        }

        public string QueryMatchId { get; }

        public TrackInfo Track { get; }

        public Coverage Coverage { get; }

        public DateTime MatchedAt { get; }

        public override string ToString() => $"QueryMatch[{this.QueryMatchId}, {this.Track?.Id}, {this.MatchedAt:O}, {this.Coverage}]";
    }

    public class Frame
    {
        public Frame(float[] imageRowCols, ushort rows, ushort cols, float startsAt, uint sequenceNumber)
        {
            this.ImageRowCols = imageRowCols;
            this.Rows = rows;
            this.Cols = cols;
            this.StartsAt = startsAt;
            this.SequenceNumber = sequenceNumber;
        }

        public float[] ImageRowCols { get; }

        public ushort Rows { get; }

        public ushort Cols { get; }

        public float StartsAt { get; }

        public uint SequenceNumber { get; }

        public override string ToString() => $"Frame[{this.SequenceNumber}@{this.StartsAt:0.000}, {this.Cols}x{this.Rows}]";
    }

    public class Frames : IEnumerable<Frame>
    {
        private readonly List<Frame> frames;

        public Frames(IEnumerable<Frame> frames, string origin, int frameRate)
        {
            this.frames = frames.OrderBy(f => f.StartsAt).ToList();
            this.Origin = origin;
            this.FrameRate = frameRate;
        }

        public string Origin { get; }

        public int FrameRate { get; }

        public int Count => this.frames.Count;

        public double Duration => this.frames.Any() ? this.frames[^1].StartsAt + 1d / this.FrameRate : 0;

        public IEnumerator<Frame> GetEnumerator() => this.frames.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    [ProtoContract(SkipConstructor = true)]
    public class OriginalPoint
    {
        [ProtoMember(2)]
        private byte[] data;

        public OriginalPoint(uint sequenceNumber, byte[] data)
        {
            this.SequenceNumber = sequenceNumber;
            this.data = data;
        }

        [ProtoMember(1)]
        public uint SequenceNumber { get; private set; }

        public byte[] Data => this.data ?? Array.Empty<byte>();
    }

    public class AVTrackReadConfiguration
    {
        public AVTrackReadConfiguration() : this(new AudioTrackReadConfiguration(), new VideoTrackReadConfiguration())
        {
        }

        public AVTrackReadConfiguration(AudioTrackReadConfiguration audioConfig, VideoTrackReadConfiguration videoConfig)
        {
            this.AudioConfig = audioConfig;
            this.VideoConfig = videoConfig;
        }

        public AudioTrackReadConfiguration AudioConfig { get; set; }

        public VideoTrackReadConfiguration VideoConfig { get; set; }
    }
}
