/*
 * Accumulates float PCM samples, copied out of native FFmpeg frames, into one growing managed list
 * that Collected exposes until Clear starts a new list.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Data.Collectors
{
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    using global::FFmpeg.AutoGen.Abstractions;

    using SoundFingerprinting.Alsavio.FFmpeg.Audio;
    using SoundFingerprinting.Alsavio.FFmpeg.Common;

    /// <summary>
    ///  Allows collecting raw PCM audio samples from the encapsulated <see cref="AVFrame"/>.
    /// </summary>
    internal class AudioSamplesCollector : ICollector<float>
    {
        private List<float> samples = new List<float>();

        public IEnumerable<float> Collected => this.samples;

        public unsafe void Collect(AVFrame* frame)
        {
            int length = (*frame).nb_samples;
            float[] audioSamples = new float[length];
            // Copies nb_samples floats from the first data plane only, so the frame must already
            // hold float samples there; for example, a frame with 1024 samples appends 1024
            // values.
            Marshal.Copy((nint)(*frame).data[0], audioSamples, 0, audioSamples.Length);

            this.samples.AddRange(audioSamples);
        }

        public void Clear() => this.samples = new List<float>();
    }
}
