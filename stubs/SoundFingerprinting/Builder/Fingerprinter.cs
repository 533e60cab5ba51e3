// Stands in for the SoundFingerprinting core library: the audio and video hashing behind FingerprintCommandBuilder.
namespace SoundFingerprinting.Builder
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using SoundFingerprinting.Audio;
    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.Data;

    /// <summary>
    ///  Audio: spectrum frames of ~0.37 s (power of two samples, Hann window) every stride samples (1/8 s when none is configured), 33 log-spaced
    ///  band energies (300-2500 Hz). A fingerprint starts at every frame n and reads five frames ~1/8 s apart (n, n+s, .., n+4s with s stride hops
    ///  to 1/8 s); its 16 hash bins hold the even or odd bits of "band b louder than band b+1" and "band slope grew since the previous frame" of
    ///  the last four. With the 1/8 s stride of tracks, a clip that starts on a multiple of 1/8 s yields exactly the hashes of that part; a finer
    ///  query stride puts some fingerprint within half a stride of each of the track's, wherever the clip starts. Silent windows give no fingerprint.
    ///  Video: one fingerprint per frame, the frame resized to HashingConfig Width x Height grey bytes (kept as original point);
    ///  16 hash bins, each of 16 brightness comparisons of neighbouring cells spread over a 16x9 grid. Flat frames give no fingerprint.
    /// </summary>
    internal static class Fingerprinter
    {
        private const int Bands = 33;

        public static Hashes HashAudio(AudioSamples audio, int stride, DateTime relativeTo)
        {
            int rate = audio.SampleRate, hop = stride > 0 ? stride : rate / 8, span = Math.Max(1, (int)Math.Round(rate / 8d / hop));
            int size = 1;
            while (size < rate * 0.35)
            {
                size *= 2;
            }

            var samples = audio.Samples;
            int frames = samples.Length < size ? 0 : ((samples.Length - size) / hop) + 1;
            var window = Enumerable.Range(0, size).Select(i => 0.5 - (0.5 * Math.Cos(2 * Math.PI * i / (size - 1)))).ToArray();
            var edges = Enumerable.Range(0, Bands + 1).Select(b => (int)(300 * Math.Pow(Math.Min(2500, rate * 0.45) / 300, (double)b / Bands) * size / rate)).ToArray();
            var energies = new double[frames][];
            var loudness = new double[frames];
            var re = new double[size];
            var im = new double[size];
            for (int f = 0; f < frames; ++f)
            {
                for (int i = 0; i < size; ++i)
                {
                    double s = samples[(f * hop) + i];
                    loudness[f] += s * s;
                    re[i] = s * window[i];
                    im[i] = 0;
                }

                Fft(re, im);
                energies[f] = new double[Bands];
                for (int b = 0; b < Bands; ++b)
                {
                    double e = 0;
                    for (int k = edges[b]; k < Math.Max(edges[b + 1], edges[b] + 1); ++k)
                    {
                        e += (re[k] * re[k]) + (im[k] * im[k]);
                    }

                    energies[f][b] = Math.Log(e + 1e-12);
                }
            }

            var fingerprints = new List<HashedFingerprint>();
            for (int f = 0; f + (4 * span) < frames; ++f)
            {
                if (Enumerable.Range(0, 5).Sum(i => loudness[f + (i * span)]) < 1e-6 * size)
                {
                    continue;
                }

                var bins = new int[16];
                for (int t = 0; t < 4; ++t)
                {
                    double[] prev = energies[f + (t * span)], cur = energies[f + ((t + 1) * span)];
                    uint slope = 0, growth = 0;
                    for (int b = 0; b < 32; ++b)
                    {
                        slope |= (cur[b] > cur[b + 1] ? 1u : 0u) << b;
                        growth |= ((cur[b] - cur[b + 1]) - (prev[b] - prev[b + 1]) > 0 ? 1u : 0u) << b;
                    }

                    bins[t * 4] = Interleaved(slope, 0);
                    bins[(t * 4) + 1] = Interleaved(slope, 1);
                    bins[(t * 4) + 2] = Interleaved(growth, 0);
                    bins[(t * 4) + 3] = Interleaved(growth, 1);
                }

                fingerprints.Add(new HashedFingerprint(bins, (uint)f, (float)((double)f * hop / rate)));
            }

            return new Hashes(fingerprints, (double)samples.Length / rate, MediaType.Audio, relativeTo, new[] { audio.Origin });
        }

        public static Hashes HashVideo(Frames frames, FingerprintConfiguration configuration, DateTime relativeTo)
        {
            int width = configuration.HashingConfig.Width, height = configuration.HashingConfig.Height;
            var fingerprints = new List<HashedFingerprint>();
            foreach (var frame in frames)
            {
                var image = Resize(frame, width, height);
                var grid = new double[9, 16];
                for (int r = 0; r < height; ++r)
                {
                    for (int c = 0; c < width; ++c)
                    {
                        grid[r * 9 / height, c * 16 / width] += image[(r * width) + c];
                    }
                }

                var cells = grid.Cast<double>().ToArray();
                double mean = cells.Average();
                if (Math.Sqrt(cells.Average(v => (v - mean) * (v - mean))) < 1e-3 * (mean + 1))
                {
                    continue;
                }

                var bits = new List<bool>();
                for (int r = 0; r < 9; ++r)
                {
                    for (int c = 0; c < 15; ++c)
                    {
                        bits.Add(grid[r, c] > grid[r, c + 1]);
                    }
                }

                for (int r = 0; r < 8; ++r)
                {
                    for (int c = 0; c < 16; ++c)
                    {
                        bits.Add(grid[r, c] > grid[r + 1, c]);
                    }
                }

                var bins = Enumerable.Range(0, 16).Select(i => Enumerable.Range(0, 16).Sum(j => bits[i + (j * 16)] ? 1 << j : 0)).ToArray();
                var original = image.Select(v => (byte)Math.Clamp(Math.Round(v * 255), 0, 255)).ToArray();
                fingerprints.Add(new HashedFingerprint(bins, frame.SequenceNumber, frame.StartsAt, original));
            }

            return new Hashes(fingerprints, frames.Duration, MediaType.Video, relativeTo, new[] { frames.Origin });
        }

        private static int Interleaved(uint word, int first) => Enumerable.Range(0, 16).Sum(i => (int)((word >> ((2 * i) + first)) & 1) << i);

        private static float[] Resize(Frame frame, int width, int height)
        {
            if (frame.Cols == width && frame.Rows == height)
            {
                return frame.ImageRowCols;
            }

            var result = new float[width * height];
            for (int r = 0; r < height; ++r)
            {
                int r0 = r * frame.Rows / height, r1 = Math.Max(r0 + 1, (r + 1) * frame.Rows / height);
                for (int c = 0; c < width; ++c)
                {
                    int c0 = c * frame.Cols / width, c1 = Math.Max(c0 + 1, (c + 1) * frame.Cols / width);
                    double sum = 0;
                    for (int y = r0; y < r1; ++y)
                    {
                        for (int x = c0; x < c1; ++x)
                        {
                            sum += frame.ImageRowCols[(y * frame.Cols) + x];
                        }
                    }

                    result[(r * width) + c] = (float)(sum / ((r1 - r0) * (c1 - c0)));
                }
            }

            return result;
        }

        private static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; ++i)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }

                j ^= bit;
                if (i < j)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }

            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = -2 * Math.PI / len;
                for (int i = 0; i < n; i += len)
                {
                    for (int k = 0; k < len / 2; ++k)
                    {
                        double wr = Math.Cos(angle * k), wi = Math.Sin(angle * k);
                        int a = i + k, b = i + k + (len / 2);
                        double xr = (re[b] * wr) - (im[b] * wi), xi = (re[b] * wi) + (im[b] * wr);
                        re[b] = re[a] - xr;
                        im[b] = im[a] - xi;
                        re[a] += xr;
                        im[a] += xi;
                    }
                }
            }
        }
    }
}
