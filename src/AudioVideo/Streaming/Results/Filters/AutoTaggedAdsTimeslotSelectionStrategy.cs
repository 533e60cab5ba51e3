/*
 * Configures timeslot selection for AVResultEntry with no grouping keys, so all entries are
 * weighed together. Its score subtracts gap time from coverage.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters
{
    using System;
    using System.Linq;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Query;

    public class AutoTaggedAdsTimeslotSelectionStrategy : OneMatchPerTimeslotSelectionFilter<AVResultEntry>
    {
        public AutoTaggedAdsTimeslotSelectionStrategy(ILoggerFactory loggerFactory) : base(
            new EntryPropertiesResolver<AVResultEntry>(
                Grouping: Enumerable.Empty<Func<AVResultEntry, string>>(),
                MatchedAt: avResultEntry => avResultEntry.MatchedAt,
                TrackDiscreteCoverage: avResultEntry => avResultEntry.Audio?.Coverage?.TrackDiscreteCoverageLength ?? avResultEntry.Video?.Coverage?.TrackDiscreteCoverageLength ?? .0,
                ScoreSelector: SummedAVResultEntryCoverage), loggerFactory)
        {
        }

        /// <summary>
        /// Each half scores its coverage with permitted gaps minus the summed length of its track
        /// gaps, so gappy matches score lower. Example: audio at 30 s with gaps of 3 s and 2 s
        /// gives 25, and video at 20 s without gaps gives 20, for a total of 45.
        /// </summary>
        private static double SummedAVResultEntryCoverage(AVResultEntry avResultEntry)
        {
            var (a, v) = avResultEntry;
            var coverageA = (a?.Coverage.TrackCoverageWithPermittedGapsLength ?? .0) - (a?.Coverage.TrackGaps.Sum(gap => gap.LengthInSeconds) ?? 0);
            var coverageV = (v?.Coverage.TrackCoverageWithPermittedGapsLength ?? .0) - (v?.Coverage.TrackGaps.Sum(gap => gap.LengthInSeconds) ?? 0);
            return coverageA + coverageV;
        }
    }
}
