/*
 * Tests that the converters between core types and API types keep track data, match coverage and
 * fingerprint payloads, and that the track extensions combine and clean metadata. Each test builds
 * its inputs in code, converts them one way and then back, and compares several fields at once as
 * tuples. The shared Date gives every test the same UTC instant for insert, modified and relative
 * times.
 */
namespace SoundFingerprinting.Alsavio.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using ProtoBuf.Meta;

    using SoundFingerprinting.Alsavio.Converters;
    using SoundFingerprinting.Alsavio.Protocol;
    using SoundFingerprinting.DAO;
    using SoundFingerprinting.DAO.Data;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.LCS;
    using SoundFingerprinting.Query;

    using Xunit;

    using Api = SoundFingerprinting.Alsavio.Api;

    public class ConversionTests
    {
        /// <summary>
        /// Fixed UTC instant, so expected dates can be written as Date plus or minus whole days.
        /// </summary>
        private static readonly DateTime Date = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void TracksAndMatchesConvertBetweenCoreAndApi()
        {
            var track = new TrackInfo("t1", "Title", "Artist", new Dictionary<string, string> { ["genre"] = "jazz" }, MediaType.AudioVideo);
            track.SetAudioTrackLength(30);
            track.SetVideoTrackLength(29.5);
            track.SetInsertDate(Date);
            track.SetLastModifiedTime(Date.AddDays(1));

            // The lengths, dates and media type set above must arrive as the API track's own
            // properties.
            var api = CoreToApi.ToTrackInfo(track);
            Assert.Equal((30d, 29.5d, Date, Date.AddDays(1), MediaType.AudioVideo), (api.AudioTrackLength, api.VideoTrackLength, api.InsertDate, api.LastModifiedTime, api.MediaType));
            // Only genre remains in the API metadata, so the lengths and dates are not carried
            // over as meta keys.
            Assert.Equal(new[] { "genre" }, api.MetaFields.Keys);
            // Both sides are ordered by key because dictionary enumeration order is not part of
            // the comparison.
            Assert.Equal(track.MetaFields.OrderBy(f => f.Key), ApiToCore.ToTrackInfo(api).MetaFields.OrderBy(f => f.Key));

            // track 5..15 s matched from query 0..10 s, both with a 4 s hole from 4 s on the query
            var path = Enumerable.Range(0, 200).Where(i => i < 80 || i >= 160).Select(i => new MatchedWith((uint)i, i * 0.05f, (uint)i + 100, 5 + (i * 0.05f), 10));
            var coverage = new Coverage(path, 12, 30, 1.4862, 2);
            var match = new SoundFingerprinting.Query.AVQueryMatch("m1", new QueryMatch("q1", track, coverage, Date), null, "stream", ReviewStatus.ReviewRecommended);
            var back = ApiToCore.ToAvQueryMatch(CoreToApi.ToAvQueryMatch(match, track, Date));
            Assert.Equal(("m1", "q1", "t1", "stream", ReviewStatus.ReviewRecommended, Date), (back.Id, back.Audio.QueryMatchId, back.Track.Id, back.StreamId, back.ReviewStatus, back.MatchedAt));
            Assert.Null(back.Video);
            // These are the times of the first path point: query 0 s, track 5 + 0 × 0.05 = 5 s.
            Assert.Equal((0d, 5d), (back.Audio.Coverage.QueryMatchStartsAt, back.Audio.Coverage.TrackMatchStartsAt));
            // Exactly one track gap survives the round trip, and it is the 4 s hole.
            var gap = Assert.Single(back.Audio.Coverage.TrackGaps);
            // The tolerance is one point spacing, 0.05 s.
            Assert.Equal(coverage.TrackGaps.Single().Start, gap.Start, 0.05);
            // The gap ends at the track time of index 160: 5 + 160 × 0.05 = 13 s.
            Assert.Equal(13, gap.End, 0.05);
            // After the round trip the covered length may fall short by at most 0.1 s, or grow by
            // up to one fingerprint length.
            Assert.InRange(back.Audio.Coverage.TrackCoverageWithPermittedGapsLength - coverage.TrackCoverageWithPermittedGapsLength, -0.1, coverage.FingerprintLength);

            // The title is null here and comes back as an empty string; the null meta map is
            // accepted.
            var created = ApiToCore.ToTrackInfo(new Api.CreateTrack("t2", null, "Artist", null, MediaType.Video));
            Assert.Equal(("t2", string.Empty, MediaType.Video), (created.Id, created.Title, created.MediaType));
            // MediaType.Any is refused when a track is created.
            Assert.Throws<ArgumentException>(() => ApiToCore.ToTrackInfo(new Api.CreateTrack("t3", "Title", "Artist", null, MediaType.Any)));
        }

        [Fact]
        public void MetaFieldsKeepLengthsAndDatesCombineAudioWithVideoAndCleanCopiesDropThem()
        {
            // The advertiser keys are given out of order, which is why their values are sorted
            // before being compared further down.
            var audio = new TrackInfo("t1", "Title", "Artist", new Dictionary<string, string> { ["advertisers.1"] = "B", ["advertisers.0"] = "A", [TrackExtensions.MediaUrl] = "http://media" });
            audio.SetAudioTrackLength(30);
            audio.SetInsertDate(Date);
            audio.SetLastModifiedTime(Date);
            // The stored track keeps its video insert date as a meta field, set one day before
            // Date.
            var stored = new TrackData("t1", "Artist", "Title", 29.5, new ModelReference<uint>(1), new Dictionary<string, string> { ["genre"] = "jazz", ["video_InsertDate"] = Date.AddDays(-1).ToString("O") }, MediaType.Video);
            // The lambda supplies 40, which is later read back as the video original points count.
            var video = stored.GetTrackInfo(_ => 40);

            var combined = TrackExtensions.CombineTracks(audio, video);
            Assert.Equal((MediaType.AudioAndVideo, 30d, 29.5d, 40), (combined.MediaType, combined.GetAudioTrackLength(), combined.GetVideoTrackLength(), combined.GetVideoOriginalPointsCount()));
            // The combined track takes its insert date from the video side, one day earlier, and
            // its modified time from the audio side.
            Assert.Equal((Date.AddDays(-1), Date), (combined.GetInsertDate(), combined.GetLastModifiedTime()));
            Assert.Equal("jazz", combined.MetaFields["genre"]);
            Assert.Equal(new[] { "A", "B" }, TrackExtensions.GetMultiValuedValues(combined, "advertisers").OrderBy(v => v));
            // A video track with a different id, t2, cannot be combined with the t1 audio track.
            Assert.Throws<ArgumentException>(() => TrackExtensions.CombineTracks(audio, new TrackInfo("t2", "Title", "Artist", null, MediaType.Video)));
            // A dot followed by a number splits the key into its name and an ordinal:
            // "advertisers.12" gives "advertisers" and 12.
            Assert.True(TrackExtensions.IsMultiValuedKey("advertisers.12", out var key, out var ordinal));
            Assert.Equal(("advertisers", 12), (key, ordinal));
            Assert.False(TrackExtensions.IsMultiValuedKey("genre", out _, out _));

            // A clean copy gets a new id, drops the lengths, dates and media URL, and keeps
            // ordinary meta fields.
            var copy = combined.GetCleanCopy();
            Assert.NotEqual("t1", copy.Id);
            Assert.Equal((0d, DateTime.MinValue, "A"), (copy.GetAudioTrackLength(), copy.GetInsertDate(), copy.MetaFields["advertisers.0"]));
            Assert.False(copy.MetaFields.ContainsKey(TrackExtensions.MediaUrl));
            // Passing false keeps the original id.
            Assert.Equal("t1", combined.GetCleanCopy(false).Id);
        }

        [Fact]
        public void HashesAndDateTimeOffsetsRoundTripThroughTheirPayloads()
        {
            // The fixed seed makes the hash bins the same on every run.
            var random = new Random(18);
            // Builds count fingerprints spaced 0.125 s apart, each with 16 random bins and a
            // one-byte original point equal to its index; the duration is count × 0.125 s.
            Hashes Make(MediaType mediaType, int count) => new Hashes(
                Enumerable.Range(0, count).Select(i => new HashedFingerprint(Enumerable.Range(0, 16).Select(_ => random.Next()).ToArray(), (uint)i, i * 0.125f, new byte[] { (byte)i })), count * 0.125, mediaType, Date, new[] { "origin" }, "stream");
            var hashes = new AVHashes(Make(MediaType.Audio, 50), Make(MediaType.Video, 30));

            var converter = new AVHashesToAmqpPayloadConverter();
            var back = converter.FromBytes(converter.ConvertPayload(hashes));
            foreach (var (expected, actual) in new[] { (hashes.Audio, back.Audio), (hashes.Video, back.Video) })
            {
                Assert.Equal((expected.MediaType, expected.DurationInSeconds, expected.RelativeTo, "stream", "origin"), (actual.MediaType, actual.DurationInSeconds, actual.RelativeTo, actual.StreamId, actual.Origins.Single()));
                // Only byte 0 of the original point is compared, since each point holds a single
                // byte.
                Assert.Equal(expected.Select(f => (f.SequenceNumber, f.StartsAt, f.OriginalPoint[0])), actual.Select(f => (f.SequenceNumber, f.StartsAt, f.OriginalPoint[0])));
                Assert.Equal(expected.Select(f => f.HashBins), actual.Select(f => f.HashBins));
            }

            // A separate model keeps the surrogate registration from changing the default
            // protobuf-net model.
            var model = RuntimeTypeModel.Create();
            model.Add(typeof(DateTimeOffset), false).SetSurrogate(typeof(DateTimeOffsetSurrogate));
            var value = new DateTimeOffset(2024, 5, 1, 10, 0, 0, 123, TimeSpan.FromHours(3));
            using var stream = new MemoryStream();
            model.Serialize(stream, value);
            stream.Position = 0;
            var read = model.Deserialize<DateTimeOffset>(stream);
            // DateTimeOffset equality compares only the instant, so the offset is checked on its
            // own.
            Assert.Equal((value, value.Offset), (read, read.Offset));
        }
    }
}
