/*
 * Wires decoders, converters and sample collectors together through events, then turns what was
 * collected into audio tracks. Subscriptions happen when converters and collectors are created, so
 * they must exist before decoding starts. Tracks copy only what has been collected when they are
 * built.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Data;

using System.Collections.Generic;
using System.Linq;

using Audio;

using Collectors;

using Content;

using FFmpeg.Audio;

internal static class AudioComponentsFactory
{
    public static unsafe List<AudioConverter> CreateAudioConverters(IEnumerable<AudioDecoder> decoders, AudioFormat outputAudioFormat)
    {
        return decoders.Select(decoder =>
        {
            // SWR_ENGINE_SOXR selects the SoX resampler engine in swresample.
            var converter = new AudioConverter(decoder.Format, outputAudioFormat, global::FFmpeg.AutoGen.Abstractions.SwrEngine.SWR_ENGINE_SOXR);

            decoder.Decoded += (_, e) => converter.Convert(e.Frame);
            // At end of input, flushing releases samples the converter still buffers.
            decoder.EOF += (_, _) => converter.Flush();

            // ToList runs the lambda once now, so each decoder is subscribed exactly once.
            return converter;
        }).ToList();
    }

    public static unsafe List<AudioSamplesCollector> CreateAudioCollectors(IEnumerable<AudioConverter> converters)
    {
        return converters.Select(converter =>
        {
            var collector = new AudioSamplesCollector();

            converter.Converted += (_, e) => collector.Collect(e.Frame);

            return collector;
        }).ToList();
    }

    public static IEnumerable<AudioTrack> CreateAudioTracks(IEnumerable<AudioSamplesCollector> collectors, string origin, int sampleRate)
    {
        return collectors.Select(c =>
        {
            float[] samples = c.Collected.ToArray();
            return new AudioTrack(new AudioSamples(samples, origin, sampleRate));
        }).ToList();
    }
}
