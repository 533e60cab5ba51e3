/*
 * Opens a container with FFmpeg and creates an AudioDecoder or VideoDecoder for each stream whose
 * type the media type flags ask for. Packets are routed to those decoders by stream index. Demux
 * reads in slices of stream time: a packet at or past the end of the slice is kept pending and
 * decoded first on the next call, so no packet is lost between slices. Time is measured per stream
 * from that stream's first timestamp. At the end of the input every decoder is flushed, which
 * raises its EOF event.
 */
namespace SoundFingerprinting.Alsavio.FFmpeg
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using global::FFmpeg.AutoGen.Abstractions;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Data;
    using SoundFingerprinting.Alsavio.FFmpeg.Audio;
    using SoundFingerprinting.Alsavio.FFmpeg.Common;
    using SoundFingerprinting.Alsavio.FFmpeg.Video;

    /// <summary>
    ///  Opens a file or URL and feeds the packets of its audio and/or video streams to one decoder per stream.
    /// </summary>
    internal sealed unsafe class Demuxer : IDisposable
    {
        private readonly CancellationToken cancellationToken;

        /// <summary>
        /// Maps stream index to decoder; packets of streams without an entry are read and dropped.
        /// </summary>
        private readonly Dictionary<int, Decoder> decoders = new Dictionary<int, Decoder>();

        /// <summary>
        /// First timestamp seen for each stream index, used as that stream's zero point in
        /// GetSeconds.
        /// </summary>
        private readonly Dictionary<int, long> firstTimestamps = new Dictionary<int, long>();

        private AVFormatContext* context;

        private AVPacket* packet;

        /// <summary>
        /// True while the packet field holds a packet, already read, that crossed the previous
        /// slice end.
        /// </summary>
        private bool pending;

        /// <summary>
        /// Stream seconds handed out so far, which is the end of the last slice.
        /// </summary>
        private double demuxed;

        public Demuxer(string source, MediaType mediaType, ILoggerFactory loggerFactory, CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
            AVFormatContext* input = null;
            int result = ffmpeg.avformat_open_input(&input, source, null, null);
            if (result < 0)
            {
                throw new FFmpegException($"Could not open {source}: {ErrorExtensions.av_strerror(result)}");
            }

            this.context = input;
            try
            {
                this.packet = ffmpeg.av_packet_alloc();
                ffmpeg.avformat_find_stream_info(this.context, null).ThrowExceptionIfError();
                for (int i = 0; i < this.context->nb_streams; i++)
                {
                    var stream = this.context->streams[i];
                    var type = stream->codecpar->codec_type;
                    // The media type is tested as bit flags, so a value covering both audio and
                    // video creates decoders for both kinds of stream.
                    if (type == AVMediaType.AVMEDIA_TYPE_AUDIO && (mediaType & MediaType.Audio) != 0)
                    {
                        var decoder = new AudioDecoder(stream, loggerFactory);
                        this.AudioDecoders.Add(decoder);
                        this.decoders[i] = decoder;
                    }
                    else if (type == AVMediaType.AVMEDIA_TYPE_VIDEO && (mediaType & MediaType.Video) != 0)
                    {
                        var decoder = new VideoDecoder(stream, loggerFactory);
                        this.VideoDecoders.Add(decoder);
                        this.decoders[i] = decoder;
                    }
                }
            }
            catch
            {
                // Releases the decoders created so far, the packet and the input context before
                // rethrowing.
                this.Dispose();
                throw;
            }
        }

        public List<AudioDecoder> AudioDecoders { get; } = new List<AudioDecoder>();

        public List<VideoDecoder> VideoDecoders { get; } = new List<VideoDecoder>();

        /// <summary>
        ///  Gets the duration in seconds the container announces (0 when unknown, e.g. live streams).
        /// </summary>
        public double EstimatedDuration => this.context->duration > 0 ? (double)this.context->duration / ffmpeg.AV_TIME_BASE : 0;

        /// <summary>
        ///  Decodes the next <paramref name="seconds"/> of the input (all of it when not positive).
        /// </summary>
        /// <returns>True when the input ended.</returns>
        public bool Demux(double seconds)
        {
            // End of this slice: with demuxed at 10 and seconds at 5, only packets below stream
            // time 15 are decoded now.
            double until = this.demuxed + seconds;
            while (true)
            {
                this.cancellationToken.ThrowIfCancellationRequested();
                if (!this.pending)
                {
                    int result = ffmpeg.av_read_frame(this.context, this.packet);
                    if (result == ffmpeg.AVERROR_EOF)
                    {
                        // A null packet flushes each decoder; demuxed is left unchanged when the
                        // input ends.
                        this.decoders.Values.ToList().ForEach(decoder => decoder.Decode(null));
                        return true;
                    }

                    result.ThrowExceptionIfError();
                }

                this.pending = false;
                // A packet from an unmapped stream falls through to the unref below.
                if (this.decoders.TryGetValue(this.packet->stream_index, out var decoder))
                {
                    double at = this.GetSeconds(decoder.Stream);
                    // When seconds is not positive there is no slice check, and reading runs to
                    // the end of the input. Otherwise the packet is kept without unref, and
                    // demuxed advances to exactly until rather than to the packet's time.
                    if (seconds > 0 && at >= until)
                    {
                        this.pending = true;
                        this.demuxed = until;
                        return false;
                    }

                    decoder.Decode(this.packet);
                }

                // Unreferenced after decoding so the same packet can take the next read.
                ffmpeg.av_packet_unref(this.packet);
            }
        }

        public void Dispose()
        {
            foreach (var decoder in this.decoders.Values)
            {
                decoder.Dispose();
            }

            fixed (AVPacket** ppacket = &this.packet)
            {
                ffmpeg.av_packet_free(ppacket);
            }

            fixed (AVFormatContext** pcontext = &this.context)
            {
                ffmpeg.avformat_close_input(pcontext);
            }
        }

        private double GetSeconds(AVStream* stream)
        {
            // Prefers pts and falls back to dts. With neither, demuxed is returned, which is
            // always below until when seconds is positive, so such a packet is decoded in the
            // current slice.
            long timestamp = this.packet->pts != ffmpeg.AV_NOPTS_VALUE ? this.packet->pts : this.packet->dts;
            if (timestamp == ffmpeg.AV_NOPTS_VALUE)
            {
                return this.demuxed;
            }

            if (!this.firstTimestamps.TryGetValue(stream->index, out long first))
            {
                this.firstTimestamps[stream->index] = first = timestamp;
            }

            // Example: time base 1/90000, first timestamp 180000 and current timestamp 630000 give
            // 450000/90000 = 5 seconds.
            return (double)(timestamp - first) * stream->time_base.num / stream->time_base.den;
        }
    }
}
