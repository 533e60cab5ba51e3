/*
 * Unit tests for small helpers that need no server: a fixed-capacity ring buffer, summary and
 * extended statistics, Unix epoch conversion and WhileTrue, the random key generator, ad-length
 * strategies, interval overlap and match grouping, stream validation, advertiser parent/child
 * links, and a bounded realtime channel. The second class changes the process time zone. It sits
 * in its own collection with parallelization disabled, so no other test runs while TZ is changed.
 */
namespace SoundFingerprinting.Alsavio.Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging.Abstractions;

    using SoundFingerprinting.Alsavio.Api.AdsCatalog;
    using SoundFingerprinting.Alsavio.Api.Streams;
    using SoundFingerprinting.Alsavio.Duplicates;
    using SoundFingerprinting.Alsavio.Protocol.Security;
    using SoundFingerprinting.Alsavio.Tools;
    using SoundFingerprinting.Alsavio.Utils;

    using Xunit;

    public class SmallPartsTests
    {
        [Fact]
        public void RingBufferOverwritesOldestAndRemovesFromBothEnds()
        {
            // Capacity 3. Adding 1 to 5 overwrites the two oldest values and leaves 3, 4, 5.
            var buffer = new RingBuffer<int>(3);
            foreach (var i in Enumerable.Range(1, 5))
            {
                buffer.AddLast(i);
            }

            Assert.Equal(new[] { 3, 4, 5 }, buffer.ToArray());
            // AddFirst on a full buffer drops the value at the far end (5), giving 9, 3, 4.
            buffer.AddFirst(9);
            Assert.Equal(new[] { 9, 3, 4 }, buffer.ToArray());
            // Removing 9 from the front and 4 from the back leaves only 3, so index 1 is out of
            // range.
            Assert.Equal(9, buffer.RemoveFirst());
            Assert.Equal(4, buffer.RemoveLast());
            Assert.Equal(3, buffer[0]);
            Assert.Throws<IndexOutOfRangeException>(() => buffer[1]);
            // Once the last value is removed the buffer is empty, and removing from it throws
            // instead of returning a default.
            buffer.RemoveLast();
            Assert.Throws<InvalidOperationException>(() => buffer.RemoveFirst());
        }

        [Fact]
        public void StatisticsWithAndWithoutBesselCorrection()
        {
            // Sum 40, count 8, mean 5. The squared deviations are 9+1+1+1+0+0+4+16 = 32.
            var values = new[] { 2, 4, 4, 4, 5, 5, 7, 9 };
            var summary = values.GetSummaryStatistics();
            Assert.Equal((2, 9, 40L, 8L, 5d), (summary.Min, summary.Max, summary.Sum, summary.Count, summary.Average));

            // Uncorrected statistics divide by n: variance 32/8 = 4, standard deviation 2,
            // standard error 2/√8. The default (corrected) call divides by n−1, giving 32/7.
            var population = values.GetExtendedStatistics(corrected: false);
            Assert.Equal(4, population.Variance, 6);
            Assert.Equal(2, population.StandardDeviation, 6);
            Assert.Equal(2 / Math.Sqrt(8), population.StandardError, 6);
            Assert.Equal(32d / 7, values.GetExtendedStatistics().Variance, 6);

            // An empty input still gives a summary, with Count 0. Extended statistics throw for
            // one value when corrected (n−1 = 0) and for no values when uncorrected.
            Assert.Equal(0L, Array.Empty<int>().GetSummaryStatistics().Count);
            Assert.Throws<ArgumentOutOfRangeException>(() => new[] { 1 }.GetExtendedStatistics());
            Assert.Throws<ArgumentOutOfRangeException>(() => Array.Empty<int>().GetExtendedStatistics(false));
        }

        [Fact]
        public void EpochRoundTripAndWhileTrueKeepsTheFirstFailingElement()
        {
            // A fixed UTC instant with a known epoch value. Converting back must give the same
            // DateTime.
            var date = new DateTime(2024, 2, 29, 12, 30, 15, DateTimeKind.Utc);
            Assert.Equal(1709209815L, date.ToUnixEpochTime());
            Assert.Equal(date, date.ToUnixEpochTime().FromUnixEpoch());

            // Unlike TakeWhile, WhileTrue also yields 3, the first element that fails x < 3, and
            // stops before 4.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { 1, 2, 3, 4 }.WhileTrue(x => x < 3).ToArray());
        }

        [Fact]
        public void KeyGeneratorMakesRandomKeysAndJsonSafeLetters()
        {
            var generator = new RandomCryptoKeyGenerator();
            // The key length equals the requested byte count, and two calls give different keys.
            Assert.Equal(32, generator.GenerateKey(32).Length);
            Assert.NotEqual(generator.GenerateKey(32), generator.GenerateKey(32));

            // Every byte, read as a char, must be an ASCII letter, so the key can sit inside a
            // JSON string without escaping.
            var jsonKey = generator.GenerateJsonKey(500);
            Assert.Equal(500, jsonKey.Length);
            Assert.All(jsonKey, b => Assert.True(char.IsAsciiLetter((char)b)));
        }

        [Fact]
        public void AdLengthStrategiesMatchDiscreteLengthsWithinDeviation()
        {
            // With the default strategy, 29.1 s counts as a 30 s ad. 21 s is no ad and reports 0
            // as the expected length.
            var strategy = AdLengthStrategyFactory.CreateAdLengthStrategy();
            Assert.True(strategy.IsAd(29.1, out var expected));
            Assert.Equal(30, expected);
            Assert.False(strategy.IsAd(21, out expected));
            Assert.Equal(0, expected);
            // The value for 14 is 1 and the value for 200 is 0, as asserted to six decimals.
            Assert.Equal(1, strategy.GetMinLengthClosestToAdLength(14), 6);
            Assert.Equal(0, strategy.GetMinLengthClosestToAdLength(200));

            // The non-chunked strategy does not take 5 s as an ad. The podcast strategy still
            // places 34 s at 30 s.
            Assert.False(AdLengthStrategyFactory.CreateNonChunkedAdLengthStrategy().IsAd(5, out _));
            Assert.True(AdLengthStrategyFactory.CreatedPodcastAdLengthStrategy().IsAd(34, out expected));
            Assert.Equal(30, expected);
            // One length with two values in the second array is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => new AdLengthStrategy(new[] { 5 }, new[] { 1d, 2d }));

            // The floor strategy rounds down: 17.9 s reports 17.
            var floor = new FloorAdLengthStrategy();
            Assert.True(floor.IsAd(17.9, out expected));
            Assert.Equal(17, expected);
        }

        [Fact]
        public void OverlapAndGroupingOfMatches()
        {
            var t0 = new DateTime(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc);
            // [0,10] and [5,20] share 5 s whichever interval comes first. Intervals that only
            // touch at 10 s share 0.
            Assert.Equal(5, DateUtils.OverlapLength(t0, t0.AddSeconds(10), t0.AddSeconds(5), t0.AddSeconds(20)));
            Assert.Equal(5, DateUtils.OverlapLength(t0.AddSeconds(5), t0.AddSeconds(20), t0, t0.AddSeconds(10)));
            Assert.Equal(0, DateUtils.OverlapLength(t0, t0.AddSeconds(10), t0.AddSeconds(10), t0.AddSeconds(20)));

            // Builds a Match whose first part spans from..to seconds on streamId and whose second
            // part lies on stream "other".
            Match MatchAt(string streamId, int from, int to) => new Match(
                new CompletedStreamMatch(streamId, t0.AddSeconds(from), t0.AddSeconds(to), TimeSpan.FromSeconds(to - from)),
                new CompletedStreamMatch("other", t0, t0.AddSeconds(to - from), TimeSpan.FromSeconds(to - from)));

            // The input is out of order. [0,10] and [5,20] overlap and form one group of length
            // 20, while [30,40] stays alone with length 10. The merged group comes last, and its
            // first match starts at t0.
            var groups = MatchGroup.GroupMatches(new[] { MatchAt("s", 30, 40), MatchAt("s", 0, 10), MatchAt("s", 5, 20) }, "s").ToList();
            Assert.Equal(new[] { 10d, 20d }, groups.Select(group => group.Length));
            Assert.Equal(t0, groups.Last().Matches.First().QueryMatch.Start);
            // Grouping for stream "s" throws as soon as it meets a match from stream "x".
            Assert.Throws<ArgumentException>(() => MatchGroup.GroupMatches(new[] { MatchAt("s", 0, 10), MatchAt("x", 20, 30) }, "s").ToList());
        }

        [Fact]
        public void ExternalStreamRequiresUrlAndAdvertisersKnowTheirChild()
        {
            // An External stream without a URL yields exactly one validation error. Adding a URL
            // clears it.
            var external = new CreateStream("s1", StreamType.External, null, false);
            Assert.Single(external.Validate(new ValidationContext(external)));
            var withUrl = new CreateStream("s1", StreamType.External, "http://localhost/stream", false);
            Assert.Empty(withUrl.Validate(new ValidationContext(withUrl)));

            // Builds an Advertiser from only a name, a parent and children; every other field is
            // fixed or empty.
            Advertiser Advertiser(string name, string parent, params string[] children) =>
                new Advertiser(1, name, string.Empty, null, Array.Empty<string>(), DateTime.UtcNow, parent, Array.Empty<string>(), children);
            var parentAdvertiser = Advertiser("Parent", null, "Child");
            var childAdvertiser = Advertiser("Child", "Parent");
            // Only the advertiser that lists children counts as a parent. The relationship check
            // returns the very child instance passed in, and returns false for an unrelated
            // advertiser.
            Assert.True(parentAdvertiser.IsParentAdvertiser());
            Assert.False(childAdvertiser.IsParentAdvertiser());
            Assert.True(parentAdvertiser.InParentChildRelationship(childAdvertiser, out var child));
            Assert.Same(childAdvertiser, child);
            Assert.False(parentAdvertiser.InParentChildRelationship(Advertiser("Other", null), out child));
        }

        [Fact]
        public async Task ChannelDropsOldestWhenFullAndEndsOnComplete()
        {
            // Capacity 2. All three adds happen before any read, so 1 is dropped and enumeration
            // ends after 2 and 3 because adding was completed.
            var channel = new ChannelRealtimeCollection<int>(2, NullLoggerFactory.Instance);
            channel.Add(1);
            channel.Add(2);
            channel.Add(3);
            channel.CompleteAdding();

            var read = new List<int>();
            await foreach (var item in channel)
            {
                read.Add(item);
            }

            Assert.Equal(new[] { 2, 3 }, read);
            // Once CompleteAdding has been called, Add throws.
            Assert.Throws<InvalidOperationException>(() => channel.Add(4));
        }
    }

    [CollectionDefinition(nameof(LocalTimeZoneTests), DisableParallelization = true)]
    [Collection(nameof(LocalTimeZoneTests))]
    public class LocalTimeZoneTests
    {
        [Fact]
        public void LocalTimeGivesTheSameEpochAsItsUtcTime()
        {
            // runs alone: it moves the process to a time zone off UTC
            string zone = Environment.GetEnvironmentVariable("TZ");
            // ClearCachedData is needed so that TimeZoneInfo.Local rereads TZ and picks up the
            // changed zone.
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            TimeZoneInfo.ClearCachedData();
            try
            {
                var date = new DateTime(2024, 2, 29, 12, 30, 15, DateTimeKind.Utc);
                // Converting to local time must not change the epoch value, so ToUnixEpochTime has
                // to honour the Local kind.
                Assert.Equal(1709209815L, date.ToLocalTime().ToUnixEpochTime());
            }
            finally
            {
                // Restores the earlier TZ (null removes the variable) and clears the cache again,
                // so later tests see the original local zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
