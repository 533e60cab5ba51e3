/*
 * Converts each incoming video frame to a fixed output size and pixel format with libswscale, then
 * passes the converted frame to Consumed subscribers. The scaling context is kept between frames
 * and rebuilt only when the input or output parameters change. It is freed once, on Dispose or on
 * finalization.
 */
namespace SoundFingerprinting.Alsavio.FFmpeg.Video
{
    using System;

    using global::FFmpeg.AutoGen.Abstractions;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Alsavio.FFmpeg.Common;

    internal unsafe partial class VideoConverter : IFrameConsumer, IDisposable
    {
        private const int ALIGNMENT = 1;

        private readonly VideoFormat output;

        private readonly int algorithm;

        private readonly ILogger<VideoConverter> logger;

        private SwsContext* context;

        private bool disposedValue;

        public event EventHandler<FrameEventArgs> Consumed;

        public VideoConverter(VideoFormat outputFormat, ILoggerFactory loggerFactory, int algorithm = ffmpeg.SWS_BICUBIC)
        {
            output = outputFormat;
            this.algorithm = algorithm;
            logger = loggerFactory.CreateLogger<VideoConverter>();
        }

        /// <summary>
        /// The local output is the destination frame. The field of the same name, reached as
        /// this.output, holds the target format.
        /// </summary>
        public void Consume(AVFrame* frame)
        {
            AVFrame* output = null;

            try
            {
                InitOutputFrame(&output);

                // Copies timestamps and other properties, not pixels, so downstream stages keep
                // the source frame's timing.
                ffmpeg.av_frame_copy_props(output, frame);

                // Returns the passed context when its parameters match; otherwise it frees that
                // context and creates a new one, so resolution changes mid-stream are handled.
                context = ffmpeg.sws_getCachedContext(
                    context,
                    frame->width,
                    frame->height,
                    (AVPixelFormat)frame->format,
                    this.output.Width,
                    this.output.Height,
                    this.output.PixelFormat,
                    algorithm,
                    null,
                    null,
                    null);

                if (context == null)
                {
                    throw new FFmpegException("Could not initialize the conversion context.");
                }

                ffmpeg.sws_scale(context, frame->data, frame->linesize, 0, frame->height, output->data, output->linesize);

                OnConverted(output);
            }
            finally
            {
                // Runs after subscribers return, so handlers must copy anything they need from the
                // converted frame. It also frees the frame when conversion throws.
                ffmpeg.av_frame_free(&output);
            }
        }
        protected virtual void OnConverted(AVFrame* frame)
        {
            logger.LogDebug("Frame converted to format: [{VideoFormat}], invoking downstream components", output);
            Consumed?.Invoke(this, new FrameEventArgs(frame));
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // The native context is freed on both the dispose and finalizer paths, and
                // disposedValue stops a second free.
                ffmpeg.sws_freeContext(context);
                disposedValue = true;
            }
        }

        ~VideoConverter()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
