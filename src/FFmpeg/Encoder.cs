/*
 * Encodes mono float PCM into MP3 through FFmpeg's native encoder and writes the packets to a
 * caller-supplied stream; it also runs the ffmpeg command-line tool to tag files and to cut
 * fragments. The constructor sets up one codec context, one reusable frame and one reusable
 * packet. Encode fills the frame in codec-sized chunks and hands each chunk to the private Encode
 * helper, which drains finished packets into the stream; it then flushes the encoder. Dispose
 * frees the three native objects, and closes the stream only when the instance was told it owns
 * it. QuoteArgument is shared with the tag service for building command lines.
 */
namespace SoundFingerprinting.Alsavio.FFmpeg
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Text;

    using global::FFmpeg.AutoGen.Abstractions;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Alsavio.FFmpeg.Common;

    public sealed unsafe class Encoder : IDisposable
    {
        /// <summary>
        /// Filled from the codec's zero-terminated supported_samplerates list and used once in the
        /// constructor to reject rates the encoder can't take.
        /// </summary>
        private readonly HashSet<int> allowedSampleRates;

        private const AVCodecID CodecId = AVCodecID.AV_CODEC_ID_MP3;

        private const int BitRate = 128 * 1_000;

        private const AVSampleFormat SampleFormat = AVSampleFormat.AV_SAMPLE_FMT_FLTP;

        private readonly AVCodecContext* context;

        private readonly AVFrame* frame;

        private readonly AVPacket* packet;

        private readonly Stream stream;

        private readonly int sampleRate;

        /// <summary>
        /// When true, Dispose also disposes stream; otherwise the caller keeps ownership of it.
        /// </summary>
        private readonly bool closeStream;

        public Encoder(Stream stream, int sampleRate, ILoggerFactory loggerFactory, bool closeStream = false)
        {
            // Loads the native libraries, once per process, before any ffmpeg call below.
            FFmpegLibrary.Load(loggerFactory);
            this.stream = stream;
            this.sampleRate = sampleRate;
            this.closeStream = closeStream;
            var codec = ffmpeg.avcodec_find_encoder(CodecId);
            if (codec == null)
            {
                throw new FFmpegException("MP3 encoder not found.");
            }

            allowedSampleRates = new HashSet<int>();
            // The list ends at a 0 entry. A null list leaves the set empty, so every rate is then
            // rejected.
            for (var rate = codec->supported_samplerates; rate != null && *rate != 0; rate++)
            {
                allowedSampleRates.Add(*rate);
            }

            // 5512 Hz is not passed to the codec directly. The codec runs at 11025 Hz and Encode
            // doubles the samples by inserting midpoints, so 5512 is checked against the list as
            // 11025.
            var codecSampleRate = sampleRate == 5512 ? 11025 : sampleRate;
            if (!allowedSampleRates.Contains(codecSampleRate))
            {
                throw new FFmpegException($"Sample rate {sampleRate} is not supported by the MP3 encoder.");
            }

            context = ffmpeg.avcodec_alloc_context3(codec);
            context->bit_rate = BitRate;
            context->sample_fmt = SampleFormat;
            context->sample_rate = codecSampleRate;
            // Mono layout, so ch_layout.nb_channels, which Encode reads, is 1.
            ffmpeg.av_channel_layout_from_mask(&context->ch_layout, ffmpeg.AV_CH_LAYOUT_MONO).ThrowExceptionIfError();
            ffmpeg.avcodec_open2(context, codec, null).ThrowExceptionIfError();

            frame = ffmpeg.av_frame_alloc();
            // frame_size is known only after avcodec_open2, so frame setup must come after it. It
            // sets how many samples each chunk in Encode holds.
            frame->nb_samples = context->frame_size;
            frame->format = (int)SampleFormat;
            frame->sample_rate = codecSampleRate;
            ffmpeg.av_channel_layout_copy(&frame->ch_layout, &context->ch_layout).ThrowExceptionIfError();
            packet = ffmpeg.av_packet_alloc();
        }

        public void Encode(float[] source)
        {
            // Allocates the sample buffer, sized from the nb_samples, format and channel layout
            // set in the constructor.
            ffmpeg.av_frame_get_buffer(frame, 0).ThrowExceptionIfError();

            var expectedChannels = context->ch_layout.nb_channels;

            var addedSamples = 0;
            while (addedSamples < source.Length)
            {
                // The encoder may still reference the buffer from the previous chunk; in that case
                // this gives the frame a writable buffer.
                ffmpeg.av_frame_make_writable(frame).ThrowExceptionIfError();

                var data = (float*)frame->data[0];
                var expectedNumberOfSamples = frame->nb_samples * expectedChannels;

                var addedCurrentSamples = 0;
                for (; addedCurrentSamples < expectedNumberOfSamples && addedSamples < source.Length; addedSamples++)
                {
                    if (expectedChannels == 1)
                    {
                        data[addedCurrentSamples] = source[addedSamples];
                        // At 5512 Hz each source sample is followed by the mean of it and the next
                        // sample, which doubles the rate to 11025. For source [a,b,c] the chunk
                        // gets a, (a+b)/2, b, (b+c)/2, c, which is five samples. The last source
                        // sample gets no midpoint, and no midpoint is added when only one slot is
                        // left in the chunk.
                        if (sampleRate == 5512 && addedCurrentSamples + 1 < expectedNumberOfSamples && addedSamples + 1 < source.Length)
                        {
                            var c = addedSamples + 1 < source.Length ? (source[addedSamples] + source[addedSamples + 1]) / 2 : source[addedSamples];
                            data[++addedCurrentSamples] = c;
                        }
                    }
                    else if (expectedChannels == 2)
                    {
                        for (var channel = 0; channel < expectedChannels && addedCurrentSamples + channel < expectedNumberOfSamples; channel++)
                        {
                            data[addedCurrentSamples + channel] = source[addedSamples];
                        }
                    }

                    // Advances by one frame of interleaved samples. In the 5512 case the midpoint
                    // slot was already counted by the pre-increment above.
                    addedCurrentSamples += expectedChannels;
                }

                // A final partial chunk is shortened to the number of samples actually written, so
                // only those are encoded.
                frame->nb_samples = addedCurrentSamples / expectedChannels;
                Encode(context, frame, packet, stream);
            }

            // A null frame signals end of stream, so the encoder emits its buffered packets before
            // Encode returns.
            Encode(context, null, packet, stream);
        }

        /// <summary>
        /// Runs the ffmpeg tool to re-encode the source into the target with an id metadata tag,
        /// overwriting the target (-y). use_metadata_tags lets MP4-family containers keep the
        /// custom key. Blocks until the process exits.
        /// </summary>
        public static void EncodeWithIdTag(string sourceMediaFile, string targetMediaFile, string idTagValue, string codec = "mp3")
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo("ffmpeg", $"-y -v warning -i {QuoteArgument(sourceMediaFile)} -acodec {QuoteArgument(codec)} -metadata id={QuoteArgument(idTagValue)} -movflags use_metadata_tags {QuoteArgument(targetMediaFile)}");
            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// Copies the given time window without re-encoding (-c copy) into a temp file named
        /// targetFilename plus the source's extension. Offsets are written in invariant culture, so
        /// 1.5 stays 1.5 and does not become 1,5 in any locale. Returns the temp path, or null when
        /// ffmpeg exits with a non-zero code.
        /// </summary>
        public static string ExtractMediaStreamFragment(string fullMediaPath, double startOffsetSeconds, double durationSeconds, string targetFilename)
        {
            var extension = Path.GetExtension(fullMediaPath);
            var targetFile = Path.Combine(Path.GetTempPath(), targetFilename + extension);

            using var process = new Process();
            process.StartInfo = new ProcessStartInfo("ffmpeg", $"-y -v warning -i {QuoteArgument(fullMediaPath)} -ss {startOffsetSeconds.ToString(CultureInfo.InvariantCulture)} -t {durationSeconds.ToString(CultureInfo.InvariantCulture)} -c copy {QuoteArgument(targetFile)}");
            process.Start();
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                return null;
            }

            return targetFile;
        }

        /// <summary>
        /// Wraps a value in double quotes for a command-line parser that treats backslashes
        /// literally except in front of a quote. Runs of backslashes are counted and written only
        /// once the next character is known. Before a quote, n backslashes become 2n+1 followed by
        /// the quote; before any other character they stay n. At the end they become 2n, so the
        /// closing quote is not escaped. For C:\dir\ the result is "C:\dir\\", and null yields an
        /// empty quoted string.
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var character in value ?? string.Empty)
            {
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (character == '"')
                {
                    builder.Append('\\', (backslashes * 2) + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }

                builder.Append(character);
                backslashes = 0;
            }

            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Sends one frame, or null to flush, then pulls packets until the encoder asks for more
        /// input or reports end of stream. Each packet's bytes are appended to output.
        /// </summary>
        private static void Encode(AVCodecContext* ctx, AVFrame* frame, AVPacket* pkt, Stream output)
        {
            var result = ffmpeg.avcodec_send_frame(ctx, frame).ThrowExceptionIfError();

            while (result >= 0)
            {
                result = ffmpeg.avcodec_receive_packet(ctx, pkt);

                // Need-more-input and end-of-stream end the drain normally, and EagainUnix is
                // accepted alongside AVERROR(EAGAIN). Any other negative result throws below.
                if (result == ffmpeg.AVERROR_EOF ||
                    result == ffmpeg.AVERROR(ffmpeg.EAGAIN) ||
                    result == ErrorExtensions.EagainUnix)
                {
                    ffmpeg.av_packet_unref(pkt);
                    return;
                }

                result.ThrowExceptionIfError();

                // Wraps the packet's native bytes without copying them into a managed array, so
                // they must be written out before the unref releases them.
                using var stream = new UnmanagedMemoryStream(pkt->data, pkt->size);
                stream.CopyTo(output);
                ffmpeg.av_packet_unref(pkt);
            }
        }

        public void Dispose()
        {
            // The free functions take the field's address and reset it to null, which is why fixed
            // is used.
            fixed (AVFrame** pframe = &frame)
            {
                ffmpeg.av_frame_free(pframe);
            }

            fixed (AVPacket** ppacket = &packet)
            {
                ffmpeg.av_packet_free(ppacket);
            }

            fixed (AVCodecContext** pcontext = &context)
            {
                ffmpeg.avcodec_free_context(pcontext);
            }

            if (closeStream)
            {
                stream.Dispose();
            }
        }
    }

    public class FFmpegException : Exception
    {
        public FFmpegException(string message)
            : base(message)
        {
        }
    }
}
