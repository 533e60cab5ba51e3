/*
 * Exercises the Alsavio model service end to end against a server started by ServerFixture,
 * through a model service the fixture creates or one built from explicit addresses. The tests
 * cover storing and reading tracks and hashes, compression and signed credentials, reading a
 * request header in pieces, moving on to another server when one goes away, hash lookup under a
 * vote threshold, and registering, paging, filtering, replacing and deleting query matches.
 * Fingerprints come from Random with fixed seeds, so every run stores and queries the same bins.
 * Servers and model services are disposed with using, except one server that a test stops on
 * purpose partway through.
 */
namespace SoundFingerprinting.Alsavio.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging.Abstractions;

    using SoundFingerprinting.Alsavio.AudioVideo.Query;
    using SoundFingerprinting.Alsavio.Protocol;
    using SoundFingerprinting.Alsavio.Protocol.Security;
    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Query;

    using Xunit;

    using Api = SoundFingerprinting.Alsavio.Api;

    /// <summary>
    /// The class has no fields; each test that needs a server builds its own ServerFixture, so one
    /// test's stored data does not reach another's.
    /// </summary>
    public class AlsavioModelServiceTests
    {
        [Fact]
        public void TracksAreInsertedReadUpdatedAndDeleted()
        {
            using var fixture = new ServerFixture();
            using var modelService = fixture.CreateModelService();
            // Different seeds give the audio and video sets different bins; their counts of 20 and
            // 30 are what Info must report below.
            var hashes = new AVHashes(RandomHashes(MediaType.Audio, 20, 1), RandomHashes(MediaType.Video, 30, 2));
            modelService.Insert(new TrackInfo("t1", "Title", "Artist", new Dictionary<string, string> { ["genre"] = "jazz" }, MediaType.AudioVideo), hashes);

            var track = modelService.ReadTrackById("t1");
            // One tuple compare checks title, artist, the genre meta field and media type
            // together.
            Assert.Equal(("Title", "Artist", "jazz", MediaType.AudioVideo), (track.Title, track.Artist, track.MetaFields["genre"], track.MediaType));
            Assert.Equal(new[] { "t1" }, modelService.GetTrackIds());
            var read = modelService.ReadHashesByTrackId("t1");
            Assert.Equal(hashes.Audio.Select(f => f.HashBins), read.Audio.Select(f => f.HashBins));
            Assert.Equal(hashes.Video.Select(f => f.StartsAt), read.Video.Select(f => f.StartsAt));
            // Expects one Info entry per media type, each showing the single track and exactly as
            // many sub-fingerprints as were inserted for it.
            Assert.Equal(new[] { (MediaType.Audio, 1, 20), (MediaType.Video, 1, 30) }, modelService.Info.Select(i => (i.MediaType, i.TracksCount, i.SubFingerprintsCount)));
            // Asks for video sequence numbers 3 and 4 and expects points with exactly those
            // numbers back.
            Assert.Equal(new uint[] { 3, 4 }, modelService.ReadOriginalPoints("t1", MediaType.Video, new uint[] { 3, 4 }).Select(p => p.SequenceNumber));

            // The update passes null meta fields; only the new title is checked afterwards.
            modelService.UpdateTrack(new TrackInfo("t1", "New title", "Artist", null, MediaType.AudioVideo));
            Assert.Equal("New title", modelService.ReadTrackById("t1").Title);

            modelService.DeleteTrack("t1");
            // After the delete, reading the track gives null, listing gives no ids and reading
            // hashes gives an empty set rather than an error.
            Assert.Null(modelService.ReadTrackById("t1"));
            Assert.Empty(modelService.GetTrackIds());
            Assert.True(modelService.ReadHashesByTrackId("t1").IsEmpty);
        }

        [Theory]
        [InlineData(CompressionMethod.None)]
        [InlineData(CompressionMethod.Deflate)]
        [InlineData(CompressionMethod.GZip)]
        public void CompressedRequestsSignedWithTheServersKeyAreServedOthersRefused(CompressionMethod compression)
        {
            // Both credentials below use the client name "client" but separately generated keys;
            // only the first is given to the server.
            var keys = new RandomCryptoKeyGenerator();
            var credentials = new Credentials("client", keys.GenerateKey(64));
            using var fixture = new ServerFixture(credentials);
            using var modelService = fixture.CreateModelService(compression, credentials);
            // The insert and the read below both travel with the compression method under test, so
            // all three methods must round-trip the same bins.
            var hashes = RandomHashes(MediaType.Audio, 500, 3);
            modelService.Insert(new TrackInfo("t1", "Title", "Artist"), new AVHashes(hashes, null));

            Assert.Equal(hashes.Select(f => f.HashBins), modelService.ReadHashesByTrackId("t1").Audio.Select(f => f.HashBins));
            // Building a model service with the second key throws already at creation, before any
            // operation is sent.
            Assert.Throws<SoundFingerprintingAlsavioException>(() => fixture.CreateModelService(compression, new Credentials("client", keys.GenerateKey(64))));
        }

        [Fact]
        public async Task RequestHeaderArrivingByteByByteIsReadWhole()
        {
            // Header for an Insert, version 1, GZip-compressed, announcing a payload of 1234
            // bytes.
            var header = new RequestHeader(OperationCode.Insert, 1, CompressionMethod.GZip, 1234);

            // The stream hands out at most one byte per read, so the parser must keep reading
            // until the whole header has arrived; a single read would return only one byte of it.
            var parsed = await new RequestHeaderParser(NullLoggerFactory.Instance).ParseAsync(new OneByteAtATimeStream(header.GetBytes()), CancellationToken.None);

            // The casts give the expected tuple the same element types as the parsed values, so
            // the tuples compare field by field.
            Assert.Equal((OperationCode.Insert, (ushort)1, CompressionMethod.GZip, 1234u), (parsed.Operation, parsed.Version, parsed.CompressionMethod, parsed.PayloadLength));
        }

        [Fact]
        public void NextServerAnswersWhenOneIsDownAndClusterDetailsExtendTheRotation()
        {
            using var second = new ServerFixture();
            // Not in a using, because the test disposes this server itself partway through.
            var first = new ServerFixture();
            // The first server lists the second as a cluster member; the client below is given
            // only an unused port and the first server.
            first.Server.ClusterAddresses.Add(second.Address);
            // Nothing listens on the first address, so the insert succeeds only by moving on to
            // the first server.
            using var modelService = new AlsavioModelService(new[] { FreeAddress(), first.Address });
            modelService.Insert(new TrackInfo("t1", "Title", "Artist"), new AVHashes(RandomHashes(MediaType.Audio, 5, 4), null));
            Assert.Equal(new[] { "t1" }, modelService.GetTrackIds());

            first.Dispose();

            // the call on the dropped connection fails; the next one reaches the server known only from the cluster details
            Assert.Throws<SoundFingerprintingAlsavioException>(() => modelService.GetTrackIds());
            // The track was inserted on the first server, so the second server, now answering, has
            // no track ids and the list is empty.
            Assert.Empty(modelService.GetTrackIds());
        }

        [Fact]
        public void HashLookUpFindsFingerprintsSharingTheThresholdVotes()
        {
            using var fixture = new ServerFixture();
            using var modelService = fixture.CreateModelService();
            var stored = RandomHashes(MediaType.Audio, 40, 5).ToList();
            // The stored track has sequence numbers 0..39, the same numbering the query results
            // are checked against.
            modelService.Insert(new TrackInfo("t1", "Title", "Artist"), new AVHashes(new Hashes(stored, 40, MediaType.Audio, DateTime.UtcNow, new[] { "t1" }), null));

            // query fingerprints 0..9 share 4 bins with stored 10..19 (threshold), 10..19 share 3 bins with stored 20..29 (below)
            var random = new Random(6);
            // Trace for i = 12: 4 - 12 / 10 = 3, so tables 0, 1 and 2 copy stored[22] and the rest
            // get random values between 1,000,000 and int.MaxValue; the query fingerprint gets
            // sequence number 12 and starts at 12 s.
            var query = Enumerable.Range(0, 20).Select(i => new HashedFingerprint(stored[i + 10].HashBins.Select((bin, table) => table < 4 - (i / 10) ? bin : random.Next(1_000_000, int.MaxValue)).ToArray(), (uint)i, i)).ToList();
            var hashes = new Hashes(query, 20, MediaType.Audio, DateTime.UtcNow, new[] { "query" });
            var config = new DefaultQueryConfiguration { ThresholdVotes = 4 };

            // With ThresholdVotes 4 only stored 10..19 qualify; results are sorted first because
            // their order is not part of the check.
            Assert.Equal(Enumerable.Range(10, 10).Select(i => (uint)i), modelService.Query(hashes, config).Select(s => s.SequenceNumber).OrderBy(s => s));
            var candidates = modelService.QueryEfficiently(hashes, config).GetMatches().Single();
            // The efficient query pairs each query fingerprint i with stored fingerprint i + 10,
            // in that order.
            Assert.Equal(Enumerable.Range(0, 10).Select(i => ((uint)i, (uint)i + 10)), candidates.Value.Select(m => (m.QuerySequenceNumber, m.TrackSequenceNumber)));
            Assert.Equal("t1", modelService.ReadTracksByReferences(new[] { candidates.Key }).Single().Id);
            // The track was inserted without meta fields, so requiring genre jazz leaves nothing.
            Assert.Empty(modelService.Query(hashes, new DefaultQueryConfiguration { ThresholdVotes = 4, YesMetaFieldsFilter = { ["genre"] = "jazz" } }));
        }

        [Fact]
        public void QueryMatchesAreRegisteredPagedByCursorReplacedAndDeleted()
        {
            using var fixture = new ServerFixture();
            using var modelService = fixture.CreateModelService();
            var matched = new Api.TrackInfo("t1", "Title", "Artist", null, MediaType.Audio, 30, 0, DateTime.UtcNow, DateTime.UtcNow);
            var other = new Api.TrackInfo("t2", "Other", "Artist", null, MediaType.Audio, 30, 0, DateTime.UtcNow, DateTime.UtcNow);
            var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Five t1 matches m1..m5 at t0 + i seconds on stream-i are registered out of order,
            // plus x1 for t2, which the t1 filters must not count.
            modelService.RegisterMatches(new[] { 5, 3, 1, 4, 2 }.Select(i => Match($"m{i}", matched, $"stream-{i}", t0.AddSeconds(i))).Append(Match("x1", other, "stream-100", t0)), new Dictionary<string, string>());

            var pages = new List<string[]>();
            // An empty cursor asks for the first page; the loop stops when the server answers with
            // an empty next cursor.
            var cursor = string.Empty;
            do
            {
                var page = modelService.GetMatches(Params("t1", 2, cursor));
                // Every page reports the full count of t1 matches, 5, not the size of the page.
                Assert.Equal(5, page.TotalCount);
                pages.Add(page.Results.Select(m => m.Id).ToArray());
                cursor = page.Cursor.Next;
            }
            while (cursor != string.Empty);

            // With a limit of 2, the five matches come back as pages of 2, 2 and 1, in order m1 to
            // m5 despite the shuffled insert.
            Assert.Equal(new[] { new[] { "m1", "m2" }, new[] { "m3", "m4" }, new[] { "m5" } }, pages);

            // the stream and the time the match happened narrow a query, a range query keeps the 10 s matches overlapping it
            string[] Ids(string streamId, double from, double to, FromToQueryType type) => modelService
                .GetMatches(new MatchesQueryParams(string.Empty, t0.AddSeconds(from), t0.AddSeconds(to), type, streamId, 10, new[] { "trackId:t1" }, null))
                .Results.Select(m => m.Id).ToArray();
            Assert.Equal(new[] { "m4" }, Ids("stream-4", 0, 10, FromToQueryType.PointQuery));
            // A point query from 1.5 s to 3.5 s keeps m2 at 2 s and m3 at 3 s and drops m1 and m4,
            // which fall outside.
            Assert.Equal(new[] { "m2", "m3" }, Ids(null, 1.5, 3.5, FromToQueryType.PointQuery));
            // Trace: m1, m2 and m3 start at 1, 2 and 3 s and last 10 s, so each overlaps 3.5..3.6;
            // m4 and m5 start after 3.6 s.
            Assert.Equal(new[] { "m1", "m2", "m3" }, Ids(null, 3.5, 3.6, FromToQueryType.RangeQuery));
            // A delete filter on the unknown field colour is refused with an exception rather than
            // deleting nothing.
            Assert.Throws<SoundFingerprintingAlsavioException>(() => modelService.DeleteMatches(new DeleteMatchesQueryParams(new[] { "colour:blue" })));

            // Registering id m3 again for t2 replaces the t1 entry, so t2 now lists m3 and x1 and
            // t1 keeps four matches, the count the delete returns.
            modelService.RegisterMatches(new[] { Match("m3", other, "stream-3", t0) }, new Dictionary<string, string>());
            Assert.Equal(new[] { "m3", "x1" }, modelService.GetMatches(Params("t2", 10, string.Empty)).Results.Select(m => m.Id));
            Assert.Equal(4, modelService.DeleteMatches(new DeleteMatchesQueryParams(new[] { "trackId:t1" })));
            var empty = modelService.GetMatches(Params("t1", 10, string.Empty));
            // After the delete, an empty result has zero totals, no facets and an empty next
            // cursor, which is what ends a paging loop.
            Assert.Equal((0, 0, string.Empty), (empty.TotalCount, empty.Count, empty.Cursor.Next));
            Assert.Empty(empty.Facets);
        }

        /// <summary>
        /// Builds an audio-only match, with video null, sharing one fixed coverage; only id, track,
        /// stream and time vary.
        /// </summary>
        private static Api.AVQueryMatch Match(string id, Api.TrackInfo track, string streamId, DateTime matchedAt)
        {
            var coverage = new Api.Coverage(0, 0, 10, 10, 10, 10, 10, 30, Enumerable.Empty<Api.Gap>(), Enumerable.Empty<Api.Gap>());
            return new Api.AVQueryMatch(id, track, new Api.QueryMatch(id, coverage, matchedAt), null, streamId, ReviewStatus.None, DateTime.UtcNow);
        }

        /// <summary>
        /// Covers the whole time range as a point query with no stream filter, filtering on the
        /// track id and paging by the given limit and cursor.
        /// </summary>
        internal static MatchesQueryParams Params(string trackId, int limit, string cursor) =>
            new MatchesQueryParams(string.Empty, DateTime.MinValue, DateTime.MaxValue, FromToQueryType.PointQuery, string.Empty, limit, new[] { $"trackId:{trackId}" }, new Api.Cursor(cursor));

        private static Hashes RandomHashes(MediaType mediaType, int count, int seed)
        {
            var random = new Random(seed);
            // Each fingerprint gets 25 random bins, sequence number i, a start of i * 0.5 s and 16
            // random bytes, so 20 fingerprints span 10 s, the duration passed below.
            var fingerprints = Enumerable.Range(0, count).Select(i => new HashedFingerprint(
                Enumerable.Range(0, 25).Select(_ => random.Next()).ToArray(), (uint)i, i * 0.5f, Enumerable.Range(0, 16).Select(_ => (byte)random.Next(256)).ToArray()));
            return new Hashes(fingerprints, count * 0.5, mediaType, DateTime.UtcNow, new[] { "test" });
        }

        private static AlsavioServerAddress FreeAddress()
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once, so
            // nothing answers on the returned address.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return new AlsavioServerAddress("127.0.0.1", port);
        }

        /// <summary>
        /// Both Read overloads are limited, so a caller gets one byte per call whichever overload
        /// it reaches.
        /// </summary>
        private sealed class OneByteAtATimeStream : MemoryStream
        {
            public OneByteAtATimeStream(byte[] buffer)
                : base(buffer)
            {
            }

            /// <summary>
            /// A request for zero bytes stays zero, and at the end of the buffer the base read
            /// returns 0 as usual.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));

            public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 1)]);
        }
    }
}
