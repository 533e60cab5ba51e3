// Stands in for the SoundFingerprinting core library: media tracks and streamed files (SoundFingerprinting.Content).
namespace SoundFingerprinting.Content
{
    using System;

    using SoundFingerprinting.Audio;
    using SoundFingerprinting.Data;

    public class AudioTrack
    {
        public AudioTrack(AudioSamples samples)
        {
            this.Samples = samples;
        }

        public AudioSamples Samples { get; }

        public double Duration => this.Samples.Duration;
    }

    public class VideoTrack
    {
        public VideoTrack(Frames frames)
        {
            this.Frames = frames;
        }

        public Frames Frames { get; }

        public double Duration => this.Frames.Duration;
    }

    public class AVTrack
    {
        public AVTrack(AudioTrack audio, VideoTrack video, double estimatedDuration = 0)
        {
            this.Audio = audio;
            this.Video = video;
            this.EstimatedDuration = estimatedDuration;
        }

        public AudioTrack Audio { get; }

        public VideoTrack Video { get; }

        public double EstimatedDuration { get; }

        public double Duration => Math.Max(this.Audio?.Duration ?? 0, this.Video?.Duration ?? 0);
    }

    public class StreamingFile
    {
        public StreamingFile(string path, DateTime relativeTo, string streamId, MediaType mediaType)
        {
            this.Path = path;
            this.RelativeTo = relativeTo;
            this.StreamId = streamId;
            this.MediaType = mediaType;
        }

        public string Path { get; }

        public DateTime RelativeTo { get; }

        public string StreamId { get; }

        public MediaType MediaType { get; }

        public override string ToString() => $"StreamingFile[{this.StreamId}, {this.RelativeTo:O}, {this.Path}, {this.MediaType}]";
    }
}
