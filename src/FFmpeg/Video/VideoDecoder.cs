/*
 * Decoder for a video stream that exposes the stream's width, height, pixel format, sample aspect
 * ratio and time base as a VideoFormat, built fresh each time Format is read.
 */
namespace SoundFingerprinting.Alsavio.FFmpeg.Video
{
    using global::FFmpeg.AutoGen.Abstractions;

    using Microsoft.Extensions.Logging;

    internal unsafe class VideoDecoder : Decoder
    {
        public VideoDecoder(AVStream* stream, ILoggerFactory loggerFactory)
            : base(stream, loggerFactory)
        {
        }

        public VideoFormat Format => new VideoFormat
        {
            Width = Context->width,
            Height = Context->height,
            TimeBase = Stream->time_base,
            PixelFormat = Context->pix_fmt,
            SampleAspectRatio = Context->sample_aspect_ratio
        };
    }
}
