using FFmpeg.AutoGen.Abstractions;
using SoundFingerprinting.Alsavio.FFmpeg.Common;
using System;
using static FFmpeg.AutoGen.Abstractions.ffmpeg;

namespace SoundFingerprinting.Alsavio.FFmpeg.Audio
{
    internal partial class AudioConverter : IDisposable
    {
        /// <summary>
        /// 1 means no padding between sample buffers.
        /// </summary>
        private const int ALIGNMENT = 1;

        private readonly AudioFormat input;

        private readonly AudioFormat output;

        private readonly SwrEngine engine;

        private bool disposedValue = false;

        private bool flushed;

        public event FrameEventHandler? Converted;

        private unsafe SwrContext* context;

        private unsafe AVAudioFifo* samplesQueue;

        public AudioConverter(AudioFormat input, AudioFormat output, SwrEngine engine = SwrEngine.SWR_ENGINE_SOXR)
        {
            this.input = input;
            this.output = output;
            this.engine = engine;

            InitResampler();
            InitSamplesQueue();
        }

        public delegate void FrameEventHandler(object sender, FrameEventArgs e);

        /// <summary>
        /// Emits only full frames of output.FrameSize. The remainder stays queued for the next call
        /// or for Flush.
        /// </summary>
        public unsafe void Convert(AVFrame* frame)
        {
            ConvertAndStore(frame);

            while (StoredSamplesCount >= output.FrameSize)
            {
                EmitOneFrame();
            }
        }

        /// <summary>
        /// Runs once. Later calls do nothing, so Dispose can call it again after an explicit flush.
        /// </summary>
        public unsafe void Flush()
        {
            if (!flushed)
            {
                // A null input drains the samples the resampler still holds. It is skipped when
                // the delay rounds to zero output samples.
                if (CalculateNumberOfOutputSamples(0) > 0)
                {
                    ConvertAndStore(null); // drain the samples the resampler still holds
                }

                // Emits the tail, including a final frame shorter than FrameSize.
                while (StoredSamplesCount > 0)
                {
                    EmitOneFrame();
                }

                flushed = true;
            }
        }

        private unsafe int StoredSamplesCount => av_audio_fifo_size(samplesQueue);

        /**
         * libswresample is buffering data, so for each input frame (except 1st)
         * we get one output frame (new decoded frame) plus one optional output frame for remaining previously buffered data
         * because we don't know when we'll get input frames set to NULL (for rest of audio buffered data)
         * we must set fixed size output when calculating nb_samples in av_rescale_rnd
         * 	
         * if we know out of for loop we'll get set input NULL the below is not needed
         * then instead of 
         *     ...
         * nb_samples = av_rescale_rnd(swr_get_delay(swr, src_rate) + frame->nb_samples, dst_rate, src_rate, AV_ROUND_UP);
         * ...
         * use 
         * nb_samples = av_rescale_rnd(swr_get_delay(swr, src_rate) + frame->nb_samples, dst_rate, src_rate, AV_ROUND_ZERO);
         */
        private unsafe void ConvertAndStore(AVFrame* frame)
        {
            byte** convertedSamples = null; // output buffer for converted samples

            try
            {
                // Rounded up, so the buffer always fits. For example, 1024 input samples at 44100
                // to 16000 Hz with no delay gives 371.5, rounded to 372.
                var frameSamples = CalculateNumberOfOutputSamples(frame == null ? 0 : frame->nb_samples); // the actual number of output samples is estimated

                AllocSamples(&convertedSamples, frameSamples);

                var inSamples = frame == null ? null : frame->extended_data;
                var inCount = frame == null ? 0 : frame->nb_samples;

                // convert to output buffer
                frameSamples = swr_convert(context, convertedSamples, frameSamples, inSamples, inCount).ThrowExceptionIfError();

                StoreSamples(convertedSamples, frameSamples);
            }
            finally
            {
                // Frees the sample data first, then the pointer array. The order matters because
                // the array holds the data pointer.
                if (convertedSamples != null)
                {
                    av_freep(convertedSamples);
                }

                av_freep(&convertedSamples);
            }
        }

        private unsafe int CalculateNumberOfOutputSamples(int frameSamples)
        {
            return (int)av_rescale_rnd(swr_get_delay(context, input.SampleRate) + frameSamples, output.SampleRate, input.SampleRate, AVRounding.AV_ROUND_UP);
        }

        private unsafe void AllocSamples(byte*** samples, int count)
        {
            av_samples_alloc_array_and_samples(samples, null, output.Channels, count, output.SampleFormat, ALIGNMENT).ThrowExceptionIfError();
        }

        private unsafe void StoreSamples(byte** samples, int count)
        {
            if (count > 0)
            {
                // The queue is grown to hold exactly what is already stored plus the new samples.
                av_audio_fifo_realloc(samplesQueue, StoredSamplesCount + count).ThrowExceptionIfError();
                av_audio_fifo_write(samplesQueue, (void**)samples, count).ThrowExceptionIfError(); // write few output samples to fifo
            }
        }

        private unsafe void EmitOneFrame()
        {
            AVFrame* convertedFrame = null;

            try
            {
                ReadOutputFrame(&convertedFrame);
                // The frame is freed right after the handlers return, so a handler must not keep
                // the pointer.
                OnConverted(convertedFrame);
            }
            finally
            {
                // Runs even when reading or a handler throws, so the frame never leaks.
                av_frame_free(&convertedFrame);
            }
        }

        private unsafe void InitResampler()
        {
            // 1) Set runtime parameters for resampler
            fixed (SwrContext** pContext = &context)
            {
                var outLayout = output.ChannelLayout;
                var inLayout = input.ChannelLayout;
                swr_alloc_set_opts2(
                    pContext,
                    &outLayout, output.SampleFormat, output.SampleRate,
                    &inLayout, input.SampleFormat, input.SampleRate,
                  0,
                  null).ThrowExceptionIfError();
            }

            if (context == null)
            {
                throw new FFmpegException("Failed to allocate resampler context.");
            }

            // 1.5) Select resampling engine
            av_opt_set_int(context, "resampler", (long)engine, 0);

            // 2) Once all values are set - open it
            swr_init(context).ThrowExceptionIfError();
        }

        private unsafe void InitSamplesQueue()
        {
            // Starts with room for one sample; StoreSamples grows it as needed.
            samplesQueue = av_audio_fifo_alloc(output.SampleFormat, output.Channels, 1);

            if (samplesQueue == null)
            {
                throw new FFmpegException("Failed to allocate samples queue.");
            }
        }

        protected virtual unsafe void OnConverted(AVFrame* frame)
        {
            Converted?.Invoke(this, new FrameEventArgs(frame));
        }

        protected virtual unsafe void Dispose(bool disposing)
        {
            // Dispose() calls Dispose(true)
            if (!disposedValue)
            {
                // Only an explicit Dispose flushes, since flushing raises Converted and touches
                // managed handlers. The finalizer only frees native memory.
                if (disposing)
                {
                    Flush();
                }

                av_audio_fifo_free(samplesQueue);

                fixed (SwrContext** ctx = &context)
                {
                    swr_free(ctx);
                }

                disposedValue = true;
            }
        }

        ~AudioConverter()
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
