/*
 * Wraps one FFmpeg codec context for a single stream. The constructor finds the decoder for the
 * stream's codec, opens a context with the stream's parameters and time base, and allocates one
 * reusable frame. Decode sends a packet, passes every frame it yields to the Decoded event, and
 * raises EOF after a null packet. The frame is unreferenced right after each event, so handlers
 * can use it only while they run.
 */
namespace SoundFingerprinting.Alsavio.FFmpeg
{
    using System;

    using global::FFmpeg.AutoGen.Abstractions;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Alsavio.FFmpeg.Common;

    /// <summary>
    ///  Decodes the packets of one stream, raising <see cref="Decoded"/> for every frame and <see cref="EOF"/> once flushed.
    /// </summary>
    internal abstract unsafe class Decoder : IDisposable
    {
        private readonly ILogger<Decoder> logger;

        private AVCodecContext* context;

        private AVFrame* frame;

        protected Decoder(AVStream* stream, ILoggerFactory loggerFactory)
        {
            this.Stream = stream;
            this.logger = loggerFactory.CreateLogger<Decoder>();
            var codec = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
            if (codec == null)
            {
                throw new FFmpegException($"No decoder found for codec {(int)stream->codecpar->codec_id} of stream {stream->index}.");
            }

            this.context = ffmpeg.avcodec_alloc_context3(codec);
            try
            {
                ffmpeg.avcodec_parameters_to_context(this.context, stream->codecpar).ThrowExceptionIfError();
                // Makes the decoder read packet timestamps in the stream's time base.
                this.context->pkt_timebase = stream->time_base;
                ffmpeg.avcodec_open2(this.context, codec, null).ThrowExceptionIfError();
            }
            catch
            {
                // Frees the context after a failed setup; the frame has not been allocated yet at
                // this point.
                this.Dispose();
                throw;
            }

            this.frame = ffmpeg.av_frame_alloc();
        }

        public event EventHandler<FrameEventArgs> Decoded;

        public event EventHandler EOF;

        public AVCodecContext* Context => this.context;

        public AVStream* Stream { get; }

        /// <summary>
        ///  Decodes a packet; a null packet flushes the decoder and signals the end of the stream.
        /// </summary>
        public void Decode(AVPacket* packet)
        {
            int result = ffmpeg.avcodec_send_packet(this.context, packet);
            // A rejected packet is logged and skipped rather than thrown; since result is
            // negative, the receive loop below does not run.
            if (result < 0)
            {
                this.logger.LogWarning("Skipping a packet of stream {Stream}: {Error}", this.Stream->index, ErrorExtensions.av_strerror(result));
            }

            while (result >= 0)
            {
                result = ffmpeg.avcodec_receive_frame(this.context, this.frame);
                // Both "needs more input" and "fully flushed" end the loop without an error;
                // ErrorExtensions.EagainUnix is accepted the same way.
                if (result == ffmpeg.AVERROR(ffmpeg.EAGAIN) || result == ffmpeg.AVERROR_EOF || result == ErrorExtensions.EagainUnix)
                {
                    break;
                }

                result.ThrowExceptionIfError();
                // Overwrites pts with the best-effort timestamp, so handlers read the timing from
                // pts.
                this.frame->pts = this.frame->best_effort_timestamp;
                this.Decoded?.Invoke(this, new FrameEventArgs(this.frame));
                ffmpeg.av_frame_unref(this.frame);
            }

            if (packet == null)
            {
                this.EOF?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            // Both free calls take the field's address and set the field to null.
            fixed (AVFrame** pframe = &this.frame)
            {
                ffmpeg.av_frame_free(pframe);
            }

            fixed (AVCodecContext** pcontext = &this.context)
            {
                ffmpeg.avcodec_free_context(pcontext);
            }
        }
    }
}
