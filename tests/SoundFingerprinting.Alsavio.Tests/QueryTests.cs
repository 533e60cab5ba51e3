/*
 * Runs end-to-end queries against model services backed by ServerFixture instances: exact and
 * off-grid clip lookups, sharded inserts and reads, splitting concatenated ads, identity and
 * review checks on matches, and a circuit breaker in front of a failing server. The audio is
 * seeded random noise at 5512 Hz, so each seed gives a fixed track unlike the others. Hash
 * fingerprints samples with the builder's defaults unless another configuration is passed.
 * RecordedStream serves hashes for a time window by slicing one sample array.
 */
namespace SoundFingerprinting.Alsavio.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging.Abstractions;

    using SoundFingerprinting.Alsavio.AudioVideo.Query;
    using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.CircuitBreaker;
    using SoundFingerprinting.Alsavio.Duplicates;
    using SoundFingerprinting.Alsavio.Duplicates.Graphs;
    using SoundFingerprinting.Alsavio.Protocol;
    using SoundFingerprinting.Alsavio.Review;
    using SoundFingerprinting.Alsavio.Sharding;
    using SoundFingerprinting.Audio;
    using SoundFingerprinting.Builder;
    using SoundFingerprinting.Command;
    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.Content;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Query;

    using Xunit;

    public class QueryTests
    {
        private const int Rate = 5512;

        [Fact]
        public void ClipOfAnInsertedTrackIsFoundWithItsCoverageAndOffsetsUnrelatedAudioIsNot()
        {
            using var fixture = new ServerFixture();
            using var modelService = fixture.CreateModelService();
            var track = Noise(30, 1);
            Insert(modelService, "t1", track);
            Insert(modelService, "t2", Noise(30, 2));
            var service = new AVQueryFingerprintService(modelService, new DefaultAVQueryConfiguration());
            // Seconds 10 to 20 of t1, which are sample indexes 55120 to 110240.
            var clip = Hash(track[(10 * Rate)..(20 * Rate)]).Audio;

            // Single also checks that the unrelated t2 is not returned.
            var entry = service.Query(clip).ResultEntries.Single();
            Assert.Equal("t1", entry.Track.Id);
            Assert.Equal((10d, 0d), (entry.TrackMatchStartsAt, entry.QueryMatchStartsAt));
            // All 10 s of the clip are matched, which is 10 of the track's 30 s, or one third.
            Assert.Equal(1, entry.QueryRelativeCoverage, 0.01);
            Assert.Equal(1 / 3d, entry.TrackRelativeCoverage, 0.01);
            var viaCommand = QueryCommandBuilder.Instance.BuildQueryCommand().From(clip).UsingServices(modelService).Query().Result.BestMatch;
            Assert.Equal(("t1", 10d), (viaCommand.TrackId, viaCommand.Audio.TrackMatchStartsAt));
            // Fresh noise from another seed matches nothing.
            Assert.Empty(service.Query(Hash(Noise(10, 3)).Audio).ResultEntries);

            // a clip off the tracks' 1/8 s grid is found through the finer stride of the query configuration
            var offGrid = service.Query(Hash(track[(33 * Rate / 10)..(133 * Rate / 10)], configuration: new DefaultAVQueryConfiguration().FingerprintConfiguration).Audio).ResultEntries.Single();
            // The tolerance is about one 0.125 s step.
            Assert.Equal(3.3, offGrid.TrackMatchStartsAt - offGrid.QueryMatchStartsAt, 0.13);

            // Candidates come back grouped by track reference; only t1's group should appear.
            var candidates = modelService.QueryEfficiently(clip, new DefaultQueryConfiguration()).GetMatches().Single();
            Assert.Equal("t1", modelService.ReadTracksByReferences(new[] { candidates.Key }).Single().Id);
            Assert.Equal(clip.Count, candidates.Value.Count());
            // Every clip fingerprint matches at its own query time plus 10 s on the track.
            Assert.All(candidates.Value, m => Assert.Equal(m.QueryMatchAt + 10, m.TrackMatchAt, 0.001));
        }

        [Fact]
        public void ShardedInsertsSpreadAndQueriesReadsAndDeletesReachAllShards()
        {
            using var first = new ServerFixture();
            using var second = new ServerFixture();
            var shards = new[] { first.CreateModelService(), second.CreateModelService() };
            // Round robin over two shards puts t0 and t2 on the first and t1 on the second.
            var sharding = new ShardingModelService(shards, s => new RoundRobinStrategy(s.Length));
            var tracks = new[] { Noise(20, 1), Noise(20, 2), Noise(20, 3) };
            for (int i = 0; i < tracks.Length; ++i)
            {
                Insert(sharding, $"t{i}", tracks[i], new Dictionary<string, string> { ["retag"] = "true" });
            }

            Assert.Equal(new[] { new[] { "t0", "t2" }, new[] { "t1" } }, shards.Select(s => s.GetTrackIds().OrderBy(id => id).ToArray()));
            var service = new AVQueryFingerprintService(sharding, new DefaultAVQueryConfiguration());
            // Each track is found at 5 s through the sharding service, whichever shard holds it.
            Assert.Equal(new[] { ("t0", 5d), ("t1", 5d), ("t2", 5d) }, tracks.Select(t => service.Query(Hash(t[(5 * Rate)..(15 * Rate)]).Audio).ResultEntries.Single()).Select(e => (e.Track.Id, e.TrackMatchStartsAt)));
            Assert.Equal("true", service.Query(Hash(tracks[1][(5 * Rate)..(15 * Rate)]).Audio).ResultEntries.Single().Track.MetaFields["retag"]);
            // Half of the query comes from t2 on the first shard and half from t1 on the second,
            // so the candidates come from both.
            var twoShards = sharding.QueryEfficiently(Hash(tracks[2][(5 * Rate)..(10 * Rate)].Concat(tracks[1][(5 * Rate)..(10 * Rate)]).ToArray()).Audio, new DefaultQueryConfiguration());
            Assert.Equal(new[] { "t1", "t2" }, sharding.ReadTracksByReferences(twoShards.GetMatches().Select(c => c.Key)).Select(t => t.Id).OrderBy(id => id));
            Assert.Equal("t1", sharding.ReadTrackById("t1").Title);
            Assert.Equal(Hash(tracks[1]).Audio.Count, sharding.ReadHashesByTrackId("t1").Audio.Count);
            Assert.Equal(new[] { "t0", "t1", "t2" }, sharding.GetTrackIds().OrderBy(id => id));
            sharding.DeleteTrack("t1");
            sharding.DeleteTrack("t2");
            // The deletes reached both shards, leaving only t0.
            Assert.Equal(new[] { "t0" }, sharding.GetTrackIds());

            // the least filled shard takes the next track: the empty one, then again the one holding the shorter track
            var balanced = new ShardingModelService(shards, s => new LoadShardInsertStrategy(s));
            Insert(balanced, "t3", Noise(10, 4));
            Insert(balanced, "t4", Noise(5, 5));
            Assert.Equal(new[] { new[] { "t0" }, new[] { "t3", "t4" } }, shards.Select(s => s.GetTrackIds().OrderBy(id => id).ToArray()));
            // Disposes the wrapped shard services through the sharding service.
            sharding.Dispose();
        }

        [Fact]
        public async Task TrackMadeOfInsertedAdsIsSplitIntoThem()
        {
            using var fixture = new ServerFixture();
            using var modelService = fixture.CreateModelService();
            var ad = Noise(30, 1);
            Insert(modelService, "ad1", ad);
            Insert(modelService, "ad2", Noise(15, 2));
            var detector = new SplitRegionsDetector(new PartitionedMatchesLookupStrategy(NullLoggerFactory.Instance), new ConcatenatedAdsLookupStrategy(NullLoggerFactory.Instance));
            var adLengths = AdLengthStrategyFactory.CreateNonChunkedAdLengthStrategy();

            // The query is ad1 followed by the same noise as ad2, so both ads are reported with
            // their start and length in seconds.
            var concatenated = await detector.GetSplitRegions("long", Hash(ad.Concat(Noise(15, 2)).ToArray()), modelService, adLengths);
            Assert.Equal(new[] { new SplitRegion("ad1", 0, 30), new SplitRegion("ad2", 30, 15) }, concatenated.Concatenations);
            Assert.Empty(concatenated.Partitions);

            // an unknown part after the first ad is a partition of its own
            var partitioned = await detector.GetSplitRegions("other", Hash(ad.Concat(Noise(15, 3)).ToArray()), modelService, adLengths);
            Assert.Equal(new[] { new SplitRegion("ad1", 0, 30), new SplitRegion(null, 30, 15) }, partitioned.Partitions);
            Assert.Empty(partitioned.Concatenations);
        }

        [Fact]
        public void IdentityChecksAndReviewHintsFollowTheMatchOfAResolvedStreamMatch()
        {
            using var fixture = new ServerFixture();
            using var modelService = fixture.CreateModelService();
            var track = Noise(30, 1);
            Insert(modelService, "t1", track, new Dictionary<string, string> { ["retag"] = "true" });
            var frames = RandomFrames(10, 6);
            // An audio-and-video track, so a query carrying these frames gets a video match.
            modelService.Insert(new TrackInfo("av", "av", "artist", null, MediaType.AudioVideo), Hash(Noise(10, 5), frames));
            AVQueryResult Query(AVHashes hashes) => QueryCommandBuilder.Instance.BuildQueryCommand().From(hashes).UsingServices(modelService).Query().Result;

            // the stream carries the track between 5 s and 35 s
            var start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var resolver = new ServerMatchResolver(new RecordedStream(start, Noise(5, 7).Concat(track).Concat(Noise(5, 8)).ToArray()));
            // Resolves the 5 s to 35 s window, which RecordedStream slices starting at 5 × 5512 =
            // 27560 samples.
            var full = Query(resolver.Resolve(new CompletedStreamMatch("s", start.AddSeconds(5), start.AddSeconds(35), TimeSpan.FromSeconds(30)), MediaType.Audio).Result);
            var clip = Query(Hash(track[(10 * Rate)..(20 * Rate)]));

            // The full 30 s match passes the strong check and RequiresRetag, both naming t1; the
            // 10 s clip passes only the loose check.
            Assert.True(TrackIdentityCheck.AlreadyTaggedStrongCheck(full, 0.9, out var id) && id == "t1");
            Assert.True(TrackIdentityCheck.RequiresRetag(full, 0.9, out id) && id == "t1");
            Assert.True(TrackIdentityCheck.AlreadyTaggedLooseCheck(clip, 0.9, out id) && id == "t1");
            Assert.False(TrackIdentityCheck.AlreadyTaggedStrongCheck(clip, 0.9, out _) || TrackIdentityCheck.RequiresRetag(clip, 0.9, out _));

            // audio without inner gaps and no video asks for review; a gap in the query, or a video match, doesn't
            var gapped = Query(Hash(track[..(10 * Rate)].Concat(Noise(4, 9)).Concat(track[(14 * Rate)..(20 * Rate)]).ToArray()));
            var withVideo = Query(Hash(Noise(10, 5), frames));
            var review = new AggregatingReviewStrategy(new[] { new VideoOverlaysReviewStrategy() });
            Assert.Equal(
                new[] { ReviewStatus.ReviewRecommended, ReviewStatus.None, ReviewStatus.None },
                new[] { clip, gapped, withVideo }.Select(r => review.GetReviewHints(r.ResultEntries.Single())));
        }

        [Fact]
        public void CircuitBreakerOpensAfterAFailedQueryAndClosesOnceAQuerySucceeds()
        {
            using var second = new ServerFixture();
            // Not in a using statement, because it is disposed partway through to make queries
            // fail.
            var first = new ServerFixture();
            first.Server.ClusterAddresses.Add(second.Address);
            // The client is given only the first server's address; it can reach the second through
            // the first's cluster list.
            using var modelService = new AlsavioModelService(new[] { first.Address });
            // Backoff delays lie between 1 and 2 s.
            var breaker = new QueryCircuitBreaker(new AVQueryFingerprintService(modelService, new DefaultAVQueryConfiguration()), new RandomExponentialBackoffPolicy(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)));
            var hashes = Hash(Noise(5, 1)).Audio;
            breaker.Query(hashes);
            Assert.Equal(CircuitStatus.Closed, breaker.Status);

            first.Dispose();
            Assert.Throws<SoundFingerprintingAlsavioException>(() => breaker.Query(hashes));
            Assert.Equal(CircuitStatus.Open, breaker.Status);
            Assert.True(breaker.RemainingDelay > TimeSpan.Zero);
            // Waits just past the backoff so the breaker lets a trial query through.
            Thread.Sleep(breaker.RemainingDelay + TimeSpan.FromMilliseconds(20));
            Assert.Equal(CircuitStatus.HalfOpen, breaker.Status);

            // the try reaches the second server of the cluster
            breaker.Query(hashes);
            Assert.Equal(CircuitStatus.Closed, breaker.Status);
        }

        private static float[] Noise(int seconds, int seed)
        {
            var random = new Random(seed);
            // Samples are uniform in the range -0.5 to 0.5.
            return Enumerable.Range(0, seconds * Rate).Select(_ => (float)(random.NextDouble() - 0.5)).ToArray();
        }

        private static Frames RandomFrames(int seconds, int seed)
        {
            var random = new Random(seed);
            // Ten frames per second of 9×16 random values, stamped i / 10 s.
            return new Frames(Enumerable.Range(0, seconds * 10).Select(i => new Frame(Enumerable.Range(0, 16 * 9).Select(_ => (float)random.NextDouble()).ToArray(), 9, 16, i / 10f, (uint)i)), "frames", 10);
        }

        /// <summary>
        /// A null configuration falls back to the builder's defaults.
        /// </summary>
        private static AVHashes Hash(float[] samples, Frames frames = null, AVFingerprintConfiguration configuration = null) =>
            FingerprintCommandBuilder.Instance.BuildFingerprintCommand()
                .From(new AVTrack(new AudioTrack(new AudioSamples(samples, "samples", Rate)), frames == null ? null : new VideoTrack(frames)))
                .WithFingerprintConfig(defaults => configuration ?? defaults)
                .Hash()
                .Result;

        /// <summary>
        /// Title and id are the same, which the sharded read of t1's title relies on.
        /// </summary>
        private static void Insert(IModelService modelService, string id, float[] samples, IDictionary<string, string> meta = null) =>
            modelService.Insert(new TrackInfo(id, id, "artist", meta), Hash(samples));

        /// <summary>
        ///  A stream recorded from its start, fingerprinted on request.
        /// </summary>
        private sealed class RecordedStream : IStreamingContentHashesResolver
        {
            private readonly DateTime start;
            private readonly float[] samples;

            public RecordedStream(DateTime start, float[] samples)
            {
                this.start = start;
                this.samples = samples;
            }

            public AVHashes GetHashesFromStream(string streamId, DateTime startsAt, float length, MediaType mediaType)
            {
                // Turns the offset from the stream's start into a sample index, rounded to the
                // nearest sample.
                int from = (int)Math.Round((startsAt - this.start).TotalSeconds * Rate);
                // Takes length × 5512 samples from that index, so the window has to lie inside the
                // recording.
                return Hash(this.samples[from..(from + (int)(length * Rate))]);
            }
        }
    }
}
