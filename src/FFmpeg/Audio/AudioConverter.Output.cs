/*
 * Builds the audio converter's output frames by draining buffered samples from its FIFO queue.
 */
using FFmpeg.AutoGen.Abstractions;
using SoundFingerprinting.Alsavio.FFmpeg.Common;
using System;
using static FFmpeg.AutoGen.Abstractions.ffmpeg;

namespace SoundFingerprinting.Alsavio.FFmpeg.Audio
{
    internal partial class AudioConverter
    {
        /// <summary>
        /// Allocates a new frame owned by the caller and sizes it to the smaller of the stored
        /// samples and the output frame size. For example, 3000 stored samples with a frame size of
        /// 1024 give a 1024-sample frame.
        /// </summary>
        private unsafe void ReadOutputFrame(AVFrame** frame)
        {
            *frame = av_frame_alloc();
            (*frame)->nb_samples = Math.Min(StoredSamplesCount, output.FrameSize);
            (*frame)->format = (int)output.SampleFormat;
            (*frame)->sample_rate = output.SampleRate;
            // Copied to a local because av_channel_layout_copy needs an address.
            var layout = output.ChannelLayout;
            av_channel_layout_copy(&(*frame)->ch_layout, &layout).ThrowExceptionIfError();
            av_frame_get_buffer(*frame, ALIGNMENT).ThrowExceptionIfError();
            // Reads that many samples into the frame's buffers, taking them out of the queue.
            av_audio_fifo_read(samplesQueue, (void**)(*frame)->extended_data, (*frame)->nb_samples).ThrowExceptionIfError();
        }
    }
}
