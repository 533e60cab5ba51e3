/*
 * Integration tests of the streaming query service, the video similarity filter and the timeslot
 * filters, against an in-process server. Audio is generated pink noise made with ffmpeg. The ad
 * lasts 5 s; withAd is 3 s of other noise followed by the ad, so the ad begins 3 s into that file.
 * Config points offline storage at the media root and uses delays and backoff of tens to hundreds
 * of milliseconds. The offline test relies on that short backoff to retry soon after the server
 * comes back.
 */
namespace SoundFingerprinting.Alsavio.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using AlsavioServer;

    using Microsoft.Extensions.Logging.Abstractions;

    using SoundFingerprinting.Alsavio.AudioVideo.Data;
    using SoundFingerprinting.Alsavio.AudioVideo.Streaming;
    using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Config;
    using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results;
    using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters;
    using SoundFingerprinting.Builder;
    using SoundFingerprinting.Command;
    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.Configuration.Frames;
    using SoundFingerprinting.DAO.Data;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.LCS;
    using SoundFingerprinting.Query;

    using Xunit;

    public class StreamingTests
    {
        private static readonly DateTime T0 = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

        [Fact]
        public async Task StreamFilesReportTheInsertedTrackAndEveryFingerprintedFile()
        {
            using var fixture = new ServerFixture();
            using var modelService = fixture.CreateModelService();
            var (ad, withAd, other) = MakeMedia();
            await Insert(modelService, ad);
            var matches = new ConcurrentQueue<AVQueryResult>();
            var files = new ConcurrentQueue<AVFileFingerprintedResult>();

            // Query results go to matches and per-file fingerprints go to files, both through
            // Enqueue callbacks.
            using var service = new AVStreamingQueryService(modelService, matches.Enqueue, files.Enqueue, Config(Media.File(string.Empty)), CancellationToken.None);
            // withAd is 8 s long (3 + 5), so the second file starts right where the first ends on
            // the same stream.
            service.Query(withAd, "stream", T0, MediaType.Audio);
            service.Query(other, "stream", T0.AddSeconds(8), MediaType.Audio);
            // StopService is awaited before asserting, so both queues hold every callback.
            await service.StopService();

            Assert.Equal(new[] { withAd, other }, files.Select(f => f.Path));
            Assert.Equal(new[] { T0, T0.AddSeconds(8) }, files.Select(f => f.AvFingerprints.CaptureTime));
            var entry = Assert.Single(Assert.Single(matches).ResultEntries);
            Assert.Equal("ad", entry.TrackId);
            // The ad starts 3 s into withAd. The match time must fall within 0.2 s of that.
            Assert.Equal(T0.AddSeconds(3), entry.MatchedAt, TimeSpan.FromSeconds(0.2));
        }

        [Fact]
        public async Task FingerprintsStoredWhileTheServerIsDownAreQueriedByARestoredServiceOnceItIsBack()
        {
            var (ad, withAd, _) = MakeMedia();
            string root = Media.File(string.Empty);
            var matches = new ConcurrentQueue<AVQueryResult>();
            // The fixture is disposed at once, leaving the model service pointed at a port with no
            // server. It is not in a using block because its Address is read again later.
            var fixture = new ServerFixture();
            using var modelService = fixture.CreateModelService();
            fixture.Dispose();
            using (var service = new AVStreamingQueryService(modelService, matches.Enqueue, _ => { }, Config(root), CancellationToken.None))
            {
                service.Query(withAd, "stream", T0, MediaType.Audio);
                await service.StopService();
            }

            // The failed query's fingerprints are written under a folder named after the stream,
            // in one file named after the capture time.
            Assert.Equal(new[] { "2024-05-01T10-00-00.fp" }, Directory.GetFiles(Path.Combine(root, "stream")).Select(Path.GetFileName));
            // A new host on the same port brings the address back. The ad is inserted only after
            // the restart.
            using var restarted = new AlsavioServerHost(fixture.Address.Port);
            await Insert(modelService, ad);
            // With restoreStreamsFromOfflineStorage the new service queries the stored file on its
            // own, with no Query call.
            using var restored = new AVStreamingQueryService(modelService, matches.Enqueue, _ => { }, Config(root), CancellationToken.None, restoreStreamsFromOfflineStorage: true);
            // Polls for at most 200 × 50 ms = 10 s until a match arrives.
            for (int i = 0; i < 200 && matches.IsEmpty; ++i)
            {
                await Task.Delay(50);
            }

            await restored.StopService();
            Assert.Equal("ad", Assert.Single(matches).BestMatch.TrackId);
            // The stored file is deleted once it has been queried.
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "stream")));
        }

        [Theory]
        [InlineData(SsimImplementation.Naive)]
        [InlineData(SsimImplementation.Gaussian)]
        [InlineData(SsimImplementation.Index)]
        [InlineData(SsimImplementation.NoOp)]
        public async Task VideoFilterKeepsFramesThatAgreeWithTheOriginalPointsAndDropsThoseThatDiffer(SsimImplementation implementation)
        {
            using var fixture = new ServerFixture();
            using var modelService = fixture.CreateModelService();
            // The two frame sets differ only in the 24×24 patch, so their fingerprints differ in
            // that region.
            var original = await FingerprintCommandBuilder.Instance.BuildFingerprintCommand().From(Frames(brightPatch: false)).Hash();
            var patched = await FingerprintCommandBuilder.Instance.BuildFingerprintCommand().From(Frames(brightPatch: true)).Hash();
            modelService.Insert(new TrackInfo("clip", "Clip", "Brand", null, MediaType.Video), original);
            var config = new DefaultAVQueryConfiguration();
            config.Video.StructuralSimilarityFilterConfiguration.Implementation = implementation;
            // Querying with the inserted fingerprints must give exactly one entry, which the
            // filter then checks against different query fingerprints.
            var entry = Assert.Single((await QueryCommandBuilder.Instance.BuildQueryCommand().From(original).WithQueryConfig(config).UsingServices(modelService).Query()).ResultEntries);
            // Ten frames in all: the first five fingerprints come from the original and the last
            // five from the patched frames.
            var halfPatched = new Hashes(original.Video.Take(5).Concat(patched.Video.Skip(5)), 1 / 3d, MediaType.Video, T0, new[] { "clip" });

            var filter = new DefaultAVResultFilter(modelService, config, NullLoggerFactory.Instance);

            // Identical fingerprints keep the Video result as the same instance.
            Assert.Same(entry.Video, filter.Filter(entry, original).Video);
            // The fully patched query is rejected (null) by every implementation except NoOp.
            Assert.Equal(implementation == SsimImplementation.NoOp, filter.Filter(entry, patched) != null);
            double matchedSeconds = filter.Filter(entry, new AVHashes(null, halfPatched)).Video.Coverage.QueryDiscreteCoverageLength;
            // Five matching frames at 30 fps give 5/30 s; NoOp keeps all ten, giving 10/30 s.
            Assert.Equal((implementation == SsimImplementation.NoOp ? 10 : 5) / 30d, matchedSeconds, 3);
        }

        [Fact]
        public void TimeslotFiltersKeepTheBestMatchOfEachTimeslotWithinEachGroup()
        {
            // x and y overlap near T0 (30 s and 20 s), and again near T0+60 (10 s and 12 s).
            var a = Entry("x", T0, 30);
            var b = Entry("y", T0.AddSeconds(5), 20);
            var c = Entry("x", T0.AddSeconds(60), 10);
            var d = Entry("y", T0.AddSeconds(61), 12);
            var entries = new[] { a, b, c, d };

            // With no group keys all entries compete in each timeslot, and the longer match wins:
            // a over b, d over c.
            var ungrouped = new AVResultEntryTimeslotFilter(Array.Empty<Func<AVResultEntry, string>>(), NullLoggerFactory.Instance).Filter(entries);
            // Grouped by track, each timeslot holds one entry per track, so all four remain.
            var byTrack = new AVResultEntryTimeslotFilter(new Func<AVResultEntry, string>[] { e => e.TrackId }, NullLoggerFactory.Instance).Filter(entries);

            Assert.Equal(new[] { a, d }, ungrouped.OrderBy(e => e.MatchedAt));
            Assert.Equal(entries, byTrack.OrderBy(e => e.MatchedAt));
            Assert.Equal(entries, new NoTimeslotSelectionFilter<AVResultEntry>().Filter(entries));
        }

        private static AVResultEntry Entry(string trackId, DateTime matchedAt, int seconds)
        {
            // One matched point every 1/8 s over the whole length, so the coverage spans exactly
            // the given number of seconds.
            var path = Enumerable.Range(0, seconds * 8).Select(i => new MatchedWith((uint)i, i / 8f, (uint)i, i / 8f, 1));
            var coverage = new Coverage(path, seconds, seconds, 1 / 8d, 1);
            return new AVResultEntry(new ResultEntry(new TrackData(trackId, "Brand", "Ad", seconds, null), seconds, matchedAt, coverage), null);
        }

        /// <summary>A third of a second of 128x72 frames of dark and bright 8x8 blocks (fixed seed), with a dark or a bright 24x24 patch.</summary>
        private static Frames Frames(bool brightPatch)
        {
            // The patch test is evaluated first, so random.Next runs only for blocks outside the
            // patch. With the fixed seed, both frame sets therefore draw the same blocks
            // everywhere else.
            var random = new Random(7);
            var frames = Enumerable.Range(0, 10).Select(i =>
            {
                // A 16×9 grid of 8×8 blocks. Rows 3–5 and columns 5–7 form the 24×24 patch.
                var blocks = Enumerable.Range(0, 16 * 9).Select(b => b / 16 is >= 3 and <= 5 && b % 16 is >= 5 and <= 7 ? brightPatch : random.Next(2) == 0).ToArray();
                // Pixel p lies in row p/128 and column p%128. For example p = 128·24 + 40 lies in
                // block row 3, column 5, which is block 53 and inside the patch.
                var image = Enumerable.Range(0, 128 * 72).Select(p => blocks[(p / 128 / 8 * 16) + (p % 128 / 8)] ? 245f / 255 : 10f / 255).ToArray();
                // Frame i has timestamp i/30 s, which matches the 30 fps passed to Frames.
                return new Frame(image, 72, 128, i / 30f, (uint)i);
            });
            return new Frames(frames, "clip", 30);
        }

        private static (string Ad, string WithAd, string Other) MakeMedia()
        {
            string ad = Media.Make(".wav", "-f lavfi -i anoisesrc=d=5:c=pink:r=5512:a=0.5:s=1");
            string withAd = Media.Make(".wav", $"-f lavfi -i anoisesrc=d=3:c=pink:r=5512:a=0.5:s=2 -i \"{ad}\" -filter_complex [0][1]concat=n=2:v=0:a=1");
            string other = Media.Make(".wav", "-f lavfi -i anoisesrc=d=4:c=pink:r=5512:a=0.5:s=3");
            return (ad, withAd, other);
        }

        private static async Task Insert(IModelService modelService, string file)
        {
            // Reads the file through FFmpeg. Every inserted file gets the track id "ad".
            var hashes = await FingerprintCommandBuilder.Instance.BuildFingerprintCommand().From(file).UsingServices(new FFmpegDataService(NullLoggerFactory.Instance)).Hash();
            modelService.Insert(new TrackInfo("ad", "Ad", "Brand"), hashes);
        }

        private static AVStreamingQueryConfiguration Config(string offlineStorage) => new DefaultAVStreamingQueryConfiguration
        {
            OfflineStorage = new OfflineStorageConfiguration { Path = offlineStorage, FileCountQuota = 10 },
            DelayStrategy = new RandomDelayStrategy(0.01, 0.05),
            BackoffPolicy = new RandomExponentialBackoffPolicy(TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(200)),
        };
    }
}
