/*
 * Configures the shared one-match-per-timeslot selection for AVQueryMatch items. Matches are
 * grouped by caller-supplied keys, placed in time by MatchedAt, measured by discrete coverage, and
 * scored by the sum of audio and video coverage with permitted gaps. Discrete coverage comes from
 * audio when present, otherwise from video, otherwise zero.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters
{
    using System;
    using System.Collections.Generic;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Query;

    public class AVQueryMatchTimeslotFilter : OneMatchPerTimeslotSelectionFilter<AVQueryMatch>
    {
        public AVQueryMatchTimeslotFilter(IEnumerable<Func<AVQueryMatch, string>> grouping, ILoggerFactory loggerFactory) : base(
            new EntryPropertiesResolver<AVQueryMatch>(
                Grouping: grouping,
                MatchedAt: avQueryMatch => avQueryMatch.MatchedAt,
                TrackDiscreteCoverage: avQueryMatch => avQueryMatch.Audio?.Coverage.TrackDiscreteCoverageLength ?? avQueryMatch.Video?.Coverage.TrackDiscreteCoverageLength ?? .0,
                ScoreSelector: SummedAVQueryMatchCoverage), loggerFactory)
        {
        }

        /// <summary>
        /// Example: audio covers 12.5 s with permitted gaps and video 10 s, so the score is 22.5; a
        /// match with only audio scores 12.5.
        /// </summary>
        private static double SummedAVQueryMatchCoverage(AVQueryMatch avQueryMatch)
        {
            var (a, v) = avQueryMatch;
            return CoverageWithPermittedGapsLength(a?.Coverage) + CoverageWithPermittedGapsLength(v?.Coverage);
        }

        /// <summary>
        /// Null coverage counts as zero, so a missing modality neither throws nor adds to the
        /// score.
        /// </summary>
        private static double CoverageWithPermittedGapsLength(LCS.Coverage coverage)
        {
            if (coverage == null)
            {
                return .0;
            }

            return coverage.TrackCoverageWithPermittedGapsLength;
        }
    }
}
