/*
 * Configures one-match-per-timeslot selection over AVResultEntry with caller-supplied grouping,
 * mirroring the query-match version but with null-safe access to each half's coverage.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

using SoundFingerprinting.Query;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters
{
    public class AVResultEntryTimeslotFilter : OneMatchPerTimeslotSelectionFilter<AVResultEntry>
    {
        public AVResultEntryTimeslotFilter(IEnumerable<Func<AVResultEntry, string>> grouping, ILoggerFactory loggerFactory) : base(
            new EntryPropertiesResolver<AVResultEntry>(
                Grouping: grouping,
                MatchedAt: avResultEntry => avResultEntry.MatchedAt,
                TrackDiscreteCoverage: avResultEntry => avResultEntry.Audio?.Coverage?.TrackDiscreteCoverageLength ?? avResultEntry.Video?.Coverage?.TrackDiscreteCoverageLength ?? .0,
                ScoreSelector: SummedAVResultEntryCoverage), loggerFactory)
        {
        }

        /// <summary>
        /// The score is audio plus video coverage with permitted gaps, and a missing half counts as
        /// zero. For example, audio at 8 s with no video gives 8.
        /// </summary>
        private static double SummedAVResultEntryCoverage(AVResultEntry avResultEntry)
        {
            var (a, v) = avResultEntry;
            return (a?.TrackCoverageWithPermittedGapsLength ?? .0) + (v?.TrackCoverageWithPermittedGapsLength ?? .0);
        }
    }
}
