/*
 * Tests TrackUpdateService against an in-process server. It moves registered matches from one
 * track id to another, then splits a track into regions, inserting new tracks and reassigning the
 * matches to them. It also checks that a split which fails partway leaves the track list
 * unchanged. The service obtains model services from ModelServiceFactory, which creates a new one
 * aimed at the fixture on each request.
 */
namespace SoundFingerprinting.Alsavio.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging.Abstractions;

    using SoundFingerprinting.Alsavio.AudioVideo.Query;
    using SoundFingerprinting.Alsavio.Duplicates;
    using SoundFingerprinting.Alsavio.QueryMatches;
    using SoundFingerprinting.Audio;
    using SoundFingerprinting.Builder;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Query;

    using Xunit;

    using Api = SoundFingerprinting.Alsavio.Api;

    public class TrackUpdateTests
    {
        [Fact]
        public async Task MatchesMoveToAReplacementTrackThenSplitWithItsRegions()
        {
            using var fixture = new ServerFixture();
            using var modelService = fixture.CreateModelService();
            var service = new TrackUpdateService(new ModelServiceFactory(fixture), NullLogger<TrackUpdateService>.Instance);
            var random = new Random(15);
            // 30 s of random samples at 5512 Hz with a fixed seed, so the fingerprints are
            // reproducible.
            var samples = new AudioSamples(Enumerable.Range(0, 30 * 5512).Select(_ => (float)(random.NextDouble() - 0.5)).ToArray(), "long", 5512);
            var hashes = await FingerprintCommandBuilder.Instance.BuildFingerprintCommand().From(samples).Hash();
            var startsAt = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
            var track = new TrackInfo("long", "Ads", "Artist", new Dictionary<string, string> { ["startsAt"] = startsAt.ToString("O") }, MediaType.Audio);
            modelService.Insert(track, hashes);
            // "third" holds ten of the long track's fingerprints, starting at index 20.
            modelService.Insert(new TrackInfo("third", "Ad", "Artist"), new AVHashes(hashes.Audio.GetRange(20, 10), null));

            var entry = (await QueryCommandBuilder.Instance.BuildQueryCommand().From(hashes).UsingServices(modelService).Query()).Audio.ResultEntries.First(e => e.TrackId == "long");
            var duplicate = new TrackInfo("duplicate", "Ads", "Artist");
            // Registers 250 matches, m000 to m249, for the track id "duplicate", which was never
            // inserted. Each one reuses the long track's coverage and is one minute later than the
            // previous. The D3 format keeps the ids sorting in registration order.
            modelService.RegisterMatches(Enumerable.Range(0, 250).Select(i => new SoundFingerprinting.Query.AVQueryMatch($"m{i:D3}", new QueryMatch($"q{i}", duplicate, entry.Coverage, startsAt.AddMinutes(i)), null, "stream")), new Dictionary<string, string>());

            // No track "missing" exists, so nothing moves and all 250 matches stay on "duplicate".
            await service.ReplaceTrackIdWithReplacementTrackIdAsync("duplicate", "missing");
            Assert.Equal(250, modelService.GetMatches(Params("duplicate")).TotalCount);
            await service.ReplaceTrackIdWithReplacementTrackIdAsync("duplicate", "long");
            Assert.Equal(0, modelService.GetMatches(Params("duplicate")).TotalCount);
            // After replacement with "long", all the matches appear under "long" in their original
            // order.
            Assert.Equal(Enumerable.Range(0, 250).Select(i => $"m{i:D3}"), modelService.GetMatches(Params("long")).Results.Select(m => m.Id));

            await service.SplitAndReassignMatchesAsync(modelService.ReadTrackById("long"), hashes, new[] { new SplitRegion("long", 0, 10), new SplitRegion("long", 10, 10), new SplitRegion("long", 20, 10) });
            Assert.Equal(0, modelService.GetMatches(Params("long")).TotalCount);
            // Apart from "long" and "third", exactly two new tracks remain. Their startsAt values
            // are offset 0 s and 10 s, each with length 10.00 and the original title.
            var split = modelService.GetTrackIds().Except(new[] { "long", "third" }).Select(modelService.ReadTrackById).OrderBy(t => t.MetaFields["startsAt"]).ToList();
            Assert.Equal(new[] { startsAt, startsAt.AddSeconds(10) }, split.Select(t => DateTimeOffset.Parse(t.MetaFields["startsAt"]).UtcDateTime));
            Assert.All(split, t => Assert.Equal(("true", "10.00", "Ads"), (t.MetaFields["split"], t.MetaFields["length"], t.Title)));
            foreach (var (splitTrack, i) in split.Select((t, i) => (t, i)))
            {
                var matches = modelService.GetMatches(Params(splitTrack.Id)).Results.ToList();
                // Each split track receives all 250 matches. For track i the match starts at 0 s
                // in the track and at 10·i s in the query.
                Assert.Equal(250, matches.Count);
                Assert.All(matches, m =>
                {
                    Assert.Equal(0, m.Audio.Coverage.TrackMatchStartsAt, 0.2);
                    Assert.Equal(10 * i, m.Audio.Coverage.QueryMatchStartsAt, 0.2);
                    Assert.InRange(m.Audio.Coverage.TrackCoverageLength, 9, 10.01);
                });
            }

            // a region that cannot be inserted (its start passes the last date there is) takes the split tracks inserted before it away again
            var tracks = modelService.GetTrackIds().ToList();
            var other = new AudioSamples(Enumerable.Range(0, 30 * 5512).Select(_ => (float)(random.NextDouble() - 0.5)).ToArray(), "late", 5512);
            // startsAt is 10 s before the largest DateTime, so the region starting at 10 s goes
            // past it, while the one starting at 0 s still fits.
            var late = new TrackInfo("late", "Ads", "Artist", new Dictionary<string, string> { ["startsAt"] = "9999-12-31T23:59:50.0000000" }, MediaType.Audio);
            await service.SplitAndReassignMatchesAsync(late, await FingerprintCommandBuilder.Instance.BuildFingerprintCommand().From(other).Hash(), new[] { new SplitRegion("late", 0, 5), new SplitRegion("late", 10, 10) });
            Assert.Equal(tracks, modelService.GetTrackIds());
        }

        private static MatchesQueryParams Params(string trackId) => AlsavioModelServiceTests.Params(trackId, 1000, string.Empty);

        private sealed class ModelServiceFactory : IModelServiceFactory
        {
            private readonly ServerFixture fixture;

            public ModelServiceFactory(ServerFixture fixture) => this.fixture = fixture;

            /// <summary>
            /// Each call returns a new model service aimed at the fixture's server.
            /// </summary>
            public IAlsavioModelService Create() => this.fixture.CreateModelService();
        }
    }
}
