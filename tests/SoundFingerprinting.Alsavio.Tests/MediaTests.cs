/*
 * Runs the FFmpeg-based reading, cropping, edge-search, tagging and encoding services against
 * files made by Media, then checks sample counts, frame sizes, timings and tags. Every read uses
 * Configuration(): audio at 5512 Hz and video at 64x48 and 10 frames a second, which fixes the
 * expected counts. Tone checks count zero crossings in the second second of audio: a 440 Hz sine
 * crosses zero about 880 times a second.
 */
namespace SoundFingerprinting.Alsavio.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging.Abstractions;

    using SoundFingerprinting.Alsavio.AudioVideo.Data;
    using SoundFingerprinting.Alsavio.FFmpeg;
    using SoundFingerprinting.Audio;
    using SoundFingerprinting.Configuration.Frames;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Video;

    using Xunit;

    public class MediaTests
    {
        private const int SampleRate = 5512;

        /// <summary>
        /// xUnit builds a new test class instance for each test, so every test gets its own
        /// service.
        /// </summary>
        private readonly FFmpegDataService dataService = new FFmpegDataService(NullLoggerFactory.Instance);

        [Fact]
        public void ReadsAudioAsMonoSamplesAtTheConfiguredRate()
        {
            var track = dataService.ReadTrack(Media.Sine(3), MediaType.Audio, 0, Configuration());

            Assert.Null(track.Video);
            Assert.Equal(SampleRate, track.Audio.Samples.SampleRate);
            // 3 × 5512 = 16536 samples means the stereo input came back as a single channel.
            Assert.Equal(3 * SampleRate, track.Audio.Samples.Samples.Length);
            // Expect 440 Hz × 2 = 880 crossings, allowing two either side.
            Assert.InRange(ZeroCrossingsOfSecondSecond(track.Audio.Samples.Samples, SampleRate), 878, 882);
        }

        [Fact]
        public void ReadsVideoAsGreyFramesAtTheConfiguredSizeAndRateWithoutBlackFrames()
        {
            // One black second followed by three seconds of test pattern.
            string file = Media.Make(".mp4", "-f lavfi -i color=black:s=320x240:r=25:d=1 -f lavfi -i testsrc=s=320x240:r=25:d=3 -filter_complex [0][1]concat=n=2:v=1:a=0,format=yuv420p");

            var frames = dataService.ReadTrack(file, MediaType.AudioVideo, 0, Configuration()).Video.Frames.ToList();

            // Three seconds at 10 frames a second is 30 frames; the black second is dropped, and
            // one edge frame may be lost.
            Assert.InRange(frames.Count, 29, 30);
            // Rows 48 and columns 64 give 3072 values per frame.
            Assert.All(frames, frame => Assert.Equal((48, 64, 48 * 64), ((int)frame.Rows, (int)frame.Cols, frame.ImageRowCols.Length)));
            // The first kept frame is stamped at 1 s, so timestamps stay relative to the file and
            // not to the first kept frame.
            Assert.Equal(1, frames.First().StartsAt, 3);
            // Each remaining frame is clearly brighter than black, so no black frame was kept.
            Assert.All(frames, frame => Assert.True(frame.ImageRowCols.Average() > 0.3));
        }

        [Fact]
        public void CropsBlackBordersWithTheConfiguredDetector()
        {
            // A 160x120 pattern is padded into 320x240, leaving 60 rows of black above it.
            string file = Media.Make(".mp4", "-f lavfi -i testsrc=s=160x120:r=25:d=2 -vf pad=320:240:80:60,format=yuv420p");
            // Reads the first 64 values of the last frame, which is its top row at width 64.
            float TopRowOfLastFrame(CropDetector detector)
            {
                var configuration = Configuration();
                configuration.VideoConfig.CroppingConfiguration.Detector = detector;
                return dataService.ReadTrack(file, MediaType.Video, 0, configuration).Video.Frames.Last().ImageRowCols.Take(64).Average();
            }

            // Without detection the top row is still the black padding.
            Assert.True(TopRowOfLastFrame(CropDetector.None) < 0.1);
            // With cropdetect the padding is removed, so the top row is picture.
            Assert.True(TopRowOfLastFrame(CropDetector.Cropdetect) > 0.3);
        }

        [Fact]
        public async Task ReadsRealtimeSourceInConsecutiveChunks()
        {
            // a reader slower than the file still gets every chunk
            string file = Media.Sine(5);
            var chunks = new List<float[]>();
            await foreach (var track in dataService.ReadTrackFromRealtimeSource(file, MediaType.Audio, 0.05, Configuration(), CancellationToken.None))
            {
                chunks.Add(track.Audio.Samples.Samples);
                await Task.Delay(5);
            }

            // 5 s in chunks of 0.05 s gives 100 chunks.
            Assert.Equal(100, chunks.Count);
            // Joined together, the chunks equal a single full read, so no samples are lost or
            // repeated at chunk boundaries.
            Assert.Equal(dataService.ReadTrack(file, MediaType.Audio, 0, Configuration()).Audio.Samples.Samples, chunks.SelectMany(chunk => chunk));

            // a reader that stops early lets go of the file
            await foreach (var track in dataService.ReadTrackFromRealtimeSource(file, MediaType.Audio, 0.05, Configuration(), CancellationToken.None))
            {
                // Breaking out disposes the async enumerator.
                break;
            }

            // Polls the process's open descriptors under /proc for up to 5 s, because the file may
            // be released after the loop ends.
            Assert.True(SpinWait.SpinUntil(() => Directory.EnumerateFiles("/proc/self/fd").All(fd => new FileInfo(fd).LinkTarget != file), 5000));
        }

        [Fact]
        public void MissingFileFailsNamingTheFile()
        {
            var exception = Assert.Throws<FFmpegException>(() => dataService.ReadTrack("/no/such/file.mp3", MediaType.Audio, 0, Configuration()));

            // The error message has to name the path that failed.
            Assert.Contains("/no/such/file.mp3", exception.Message);
        }

        [Fact]
        public void FindsBlackFramesSceneChangesAndTheSegmentClosestToTheOptimalLength()
        {
            // Black for 1 s, test pattern for 8 s, bars for 6 s, then black for 1 s: 16 s in
            // total.
            string file = Media.Make(".mp4", "-f lavfi -i color=black:s=320x240:r=25:d=1 -f lavfi -i testsrc=s=320x240:r=25:d=8 -f lavfi -i smptebars=s=320x240:r=25:d=6 -f lavfi -i color=black:s=320x240:r=25:d=1 -filter_complex [0][1][2][3]concat=n=4:v=1:a=0,format=yuv420p");
            var config = new EdgeSearchConfig(new BlackFramesFilterConfiguration(), 0.4, 8);

            var (blackFrames, sceneChanges, _) = new FFmpegFramesRetriever(NullLoggerFactory.Instance).GetBlackFramesAndSceneChanges(file, config);
            var segment = new EdgeSearchStrategy(NullLoggerFactory.Instance).FindMediaSegmentClosestToOptimalLength(file, config);

            Assert.InRange(blackFrames.Count(), 58, 60);
            // The only scene change is where the pattern gives way to the bars, at 1 + 8 = 9 s.
            Assert.Equal(9, Assert.Single(sceneChanges).StartsAt, 1);
            // The segment starts near the end of the first black second and ends at 0.967 + 8.033
            // = 9.0 s, on the scene change.
            Assert.Equal(0.967, segment.StartsAt, 2);
            Assert.Equal(8.033, segment.Length, 2);
        }

        [Fact]
        public void ReadsAndWritesTags()
        {
            string file = Media.Make(".mp3", "-f lavfi -i sine=duration=1 -metadata title=Song -metadata artist=Someone -metadata album_artist=Band");
            var tags = new FFmpegTagService(NullLoggerFactory.Instance);

            tags.SetTagByKey(file, new[] { new KeyValuePair<string, string>("album", "Best Of") });

            var info = tags.GetTagInfo(file);
            // Tags that were already present stay alongside the new album tag.
            Assert.Equal(("Song", "Someone", "Best Of", "Band"), (info.Title, info.Artist, info.Album, info.AlbumArtist));
            // The key lookup ignores case.
            Assert.True(tags.TryGetTagByKey(file, "ALBUM", out string album));
            Assert.Equal("Best Of", album);
            Assert.False(tags.TryGetTagByKey(file, "composer", out _));
            // A missing file returns false rather than throwing.
            Assert.False(tags.TryGetTagByKey("/no/such/file.mp3", "album", out _));

            // a file ffmpeg fails to write again (WAV data the OGG muxer refuses) keeps its content
            string misnamed = Media.Make(".ogg", "-f lavfi -i sine=duration=1 -f wav");
            long length = new FileInfo(misnamed).Length;
            tags.SetTagByKey(misnamed, new[] { new KeyValuePair<string, string>("album", "Best Of") });
            // The unchanged length shows the failed rewrite left the file as it was.
            Assert.Equal(length, new FileInfo(misnamed).Length);
        }

        [Fact]
        public void EncodesSamplesToMp3ThatReadsBack()
        {
            // Three seconds of a 440 Hz sine at half amplitude, sampled at 5512 Hz.
            var samples = Enumerable.Range(0, 3 * SampleRate).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * 440 * i / SampleRate))).ToArray();
            string file = Media.File(".mp3");
            // With closeStream the encoder closes the file when disposed, which has to happen
            // before it is read back.
            using (var encoder = new Encoder(File.Create(file), SampleRate, NullLoggerFactory.Instance, closeStream: true))
            {
                encoder.Encode(samples);
            }

            var read = dataService.ReadTrack(file, MediaType.Audio, 0, Configuration()).Audio.Samples.Samples;

            // The decoded length may differ from 16536 samples within these bounds.
            Assert.InRange(read.Length, 3 * SampleRate - 600, 3 * SampleRate + 1200);
            Assert.InRange(ZeroCrossingsOfSecondSecond(read, SampleRate), 878, 882);

            // the tone ends with the samples: the last, partly filled frame carries nothing of the frame before it
            Assert.InRange(Array.FindLastIndex(read, x => Math.Abs(x) > 0.1) - Array.FindIndex(read, x => Math.Abs(x) > 0.1), samples.Length - 20, samples.Length);
            // A sample rate of 1000 is refused when the encoder is constructed.
            Assert.Throws<FFmpegException>(() => new Encoder(new MemoryStream(), 1000, NullLoggerFactory.Instance));
        }

        [Fact]
        public void TagsWithIdAndExtractsFragments()
        {
            string file = Media.Sine(5);
            string tagged = Media.File(".mp3");

            Encoder.EncodeWithIdTag(file, tagged, "track-42");
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // writes 1.5 as 1,5
            string fragment = Encoder.ExtractMediaStreamFragment(file, 1.5, 2, Path.Combine(Path.GetFileName(Media.Folder), "fragment"));
            // Restores the culture before the assertions run.
            CultureInfo.CurrentCulture = culture;
            Assert.NotNull(fragment);

            Assert.True(new FFmpegTagService(NullLoggerFactory.Instance).TryGetTagByKey(tagged, "id", out string id));
            Assert.Equal("track-42", id);
            // Two seconds is 11024 samples; the fragment may be up to 600 samples short of that.
            Assert.InRange(dataService.ReadTrack(fragment, MediaType.Audio, 0, Configuration()).Audio.Samples.Samples.Length, 2 * SampleRate - 600, 2 * SampleRate);
            // A missing input returns null instead of throwing.
            Assert.Null(Encoder.ExtractMediaStreamFragment("/no/such/file.wav", 1, 2, "missing"));
        }

        /// <summary>
        /// Compares each neighbouring pair from indexes 5512–5513 up to 11022–11023 and counts the
        /// sign changes, all within the second second.
        /// </summary>
        private static int ZeroCrossingsOfSecondSecond(float[] samples, int sampleRate) =>
            Enumerable.Range(sampleRate + 1, sampleRate - 1).Count(i => samples[i - 1] < 0 != samples[i] < 0);

        /// <summary>
        /// Width 64 and height 48 give the frame sizes the video tests assert.
        /// </summary>
        private static AVTrackReadConfiguration Configuration() =>
            new AVTrackReadConfiguration(
                new AudioTrackReadConfiguration { SampleRate = SampleRate },
                new VideoTrackReadConfiguration { Width = 64, Height = 48, FrameRate = 10 });
    }
}
