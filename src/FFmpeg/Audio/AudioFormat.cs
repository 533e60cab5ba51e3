/*
 * Describes an audio stream by sample rate, sample format, channel layout and frame size, taken
 * either from explicit values or from a codec context. The layout is held as an AVChannelLayout
 * built from a bit mask. The channel count and a readable layout name are derived from that layout
 * on demand.
 */
using FFmpeg.AutoGen.Abstractions;
using SoundFingerprinting.Alsavio.FFmpeg.Common;
using System;
using System.Runtime.InteropServices;
using static FFmpeg.AutoGen.Abstractions.ffmpeg;

namespace SoundFingerprinting.Alsavio.FFmpeg.Audio
{
    internal sealed class AudioFormat
    {
        public unsafe AudioFormat(int sampleRate, AVSampleFormat sampleFormat, ulong channelLayoutFlag, int frameSize)
        {
            AVChannelLayout layout = default;
            // Throws FFmpegException if the mask cannot be turned into a layout, and the
            // properties are set only after that call succeeds.
            av_channel_layout_from_mask(&layout, channelLayoutFlag).ThrowExceptionIfError();
            SampleRate = sampleRate;
            SampleFormat = sampleFormat;
            ChannelLayout = layout;
            FrameSize = frameSize;
        }

        public unsafe AudioFormat(AVCodecContext* context)
        {
            SampleRate = context->sample_rate;
            SampleFormat = context->sample_fmt;
            FrameSize = context->frame_size;
            // When the codec context has no layout mask (zero), a default mask is derived from the
            // channel count, so a 2-channel stream with mask 0 still gets a 2-channel layout.
            ulong channelLayout = context->channel_layout == 0 ? (ulong)av_get_default_channel_layout(context->channels) : context->channel_layout;
            AVChannelLayout layout = default;
            av_channel_layout_from_mask(&layout, channelLayout).ThrowExceptionIfError();
            ChannelLayout = layout;
        }

        public int SampleRate { get; set; }

        public AVSampleFormat SampleFormat { get; set; }

        public int Channels => ChannelLayout.nb_channels;

        public AVChannelLayout ChannelLayout { get; set; }

        public unsafe string ChannelLayoutName
        {
            get
            {
                // The description is written into a 50-byte unmanaged buffer, which the finally
                // block frees even when the describe call throws.
                ulong buflen = 50;
                IntPtr p = IntPtr.Zero;
                try
                {
                    p = Marshal.AllocHGlobal((int)buflen);

                    // Copied to a local because a property value has no fixed address that could
                    // be passed by pointer.
                    AVChannelLayout layout = ChannelLayout;
                    av_channel_layout_describe(&layout, (byte*)p, buflen).ThrowExceptionIfError();
                    return Marshal.PtrToStringAnsi(p);
                }
                finally
                {
                    Marshal.FreeHGlobal(p);
                }
            }
        }

        public int FrameSize { get; set; }

        public override string ToString() => GetType().Name + "[" +
                                            $"{nameof(SampleRate)}: {SampleRate}, " +
                                            $"{nameof(SampleFormat)}: {SampleFormat}, " +
                                            $"{nameof(Channels)}: {Channels}, " +
                                            $"ChannelLayoutName: {ChannelLayoutName}, " +
                                            $"{nameof(FrameSize)}: {FrameSize}]";
    }
}
