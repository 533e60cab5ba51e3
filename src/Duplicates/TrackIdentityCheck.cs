using System.Collections.Generic;
using System.Linq;
using SoundFingerprinting.Query;

namespace SoundFingerprinting.Alsavio.Duplicates
{
    /// <summary>
    /// Perform track identity check for a given object (recording, live recording, studio recording, cover).
    /// In general we avoid tagging things as duplicates if they're traced back to be different.
    /// For example that could be an ad from another brand that has a cover that is similar.
    ///
    /// There are multiple checks, or in other words cascade checks for a given object but sorted by time complexity.
    ///
    /// First we will check for Tagged Strong, this means we search in the collection of already identified duplicates by track id,
    /// those entities are currently considered strong identities.
    ///
    /// Then we will search in the same collection of already identified duplicates by track id, for Tagged Loose duplicates,
    /// those are tagged not necessarily strong duplicates.
    ///
    /// Then we will perform a Strong Search against the existing duplicates object, to establish relation Copy-Of
    /// In case the query object is determined to be a subset of another duplicate, we will tag it as a retag. (it could be a radio edit of a track)
    ///
    /// Last we will check whether the object is already existing in the system, this allows to duplicate a given file whilst the original object
    /// was already inserted, and we just , would skip re-insert for that given object, and just add the feedback about the unique file.
    /// </summary>
    ///
    public static class TrackIdentityCheck
    {
        /// <summary>
        /// Loose check that favors Recall over Precision means it doesn't care if the feature is actually a strong fingerprint (with equal track/query relative coverage),
        /// but rather any match.
        /// </summary>
        /// <param name="avQueryResult">Raw query commnn <see cref="AVQueryResult"/></param>
        /// <param name="coverageThreshold">Query Coverage Threshold</param>
        /// <param name="matchedTrackId">Matched track id</param>
        /// <returns>Whether a match was found</returns>
        public static bool AlreadyTaggedLooseCheck(
            AVQueryResult avQueryResult,
            double coverageThreshold,
            out string matchedTrackId)
        {
            // Audio is tried first and video only when no audio entry passes, so an audio match
            // always wins.
            matchedTrackId = FilterBestMatch(avQueryResult.Audio?.ResultEntries, coverageThreshold, checkTrackAndQueryCoverage: false)?.Track.Id
                         ?? FilterBestMatch(avQueryResult.Video?.ResultEntries, coverageThreshold, checkTrackAndQueryCoverage: false)?.Track.Id;

            return matchedTrackId != null;
        }

        /// <summary>
        /// Given a query result, filter out the best match (Strong fields only, that match a given query and track coverage threshold)
        /// </summary>
        /// <param name="avQueryResult">Raw query common <see cref="AVQueryResult"/></param>
        /// <param name="coverageThreshold">Coverage threshold</param>
        /// <param name="matchedTrackId">Matched track id</param>
        /// <returns>Whether the match was found</returns>
        public static bool AlreadyTaggedStrongCheck(
            AVQueryResult avQueryResult,
            double coverageThreshold,
            out string matchedTrackId)
        {
            // Both query and track relative coverage must reach the threshold here, unlike the
            // loose check.
            matchedTrackId = FilterBestMatch(avQueryResult.Audio?.ResultEntries, coverageThreshold, checkTrackAndQueryCoverage: true)?.Track
                                 .Id
                         ?? FilterBestMatch(avQueryResult.Video?.ResultEntries, coverageThreshold, checkTrackAndQueryCoverage: true)?.Track
                                 .Id;

            return matchedTrackId != null;
        }

        /// <summary>
        /// Filter Best match
        /// </summary>
        /// <param name="entries">Result entries</param>
        /// <param name="coverageThreshold">Coverage threshold</param>
        /// <param name="checkTrackAndQueryCoverage">Should check Track and Query coverage</param>
        /// <returns>Result entry</returns>
        public static ResultEntry FilterBestMatch(
            IEnumerable<ResultEntry> entries,
            double coverageThreshold,
            bool checkTrackAndQueryCoverage)
        {
            // Null entries mean no match, which lets callers pass a missing audio or video result.
            if (entries == null)
            {
                return null;
            }

            // Ranking uses the sum of both coverages even in loose mode, e.g. track 0.9 + query
            // 0.6 = 1.5 beats 0.7 + 0.7 = 1.4. OrderByDescending is stable, so ties keep input
            // order.
            return entries
                .Where(e => checkTrackAndQueryCoverage
                    ? e.QueryRelativeCoverage >= coverageThreshold && e.TrackRelativeCoverage >= coverageThreshold
                    : e.QueryRelativeCoverage >= coverageThreshold)
                .OrderByDescending(e => e.TrackRelativeCoverage + e.QueryRelativeCoverage)
                .FirstOrDefault();
        }

        /// <summary>
        /// Check whether a check requires a re-tag
        /// </summary>
        /// <param name="avQueryResult">Raw query result</param>
        /// <param name="coverageThreshold">Coverage threshold</param>
        /// <param name="trackId">Matched track id</param>
        /// <returns>Whether a match was found</returns>
        public static bool RequiresRetag(AVQueryResult avQueryResult, double coverageThreshold, out string trackId)
        {
            // Video is checked when audio has no strong match or its best strong match is not
            // flagged. Only the best match per stream is examined, so a flagged lower-ranked entry
            // is never found.
            if (!RequiresRetag(avQueryResult.Audio?.ResultEntries ?? Enumerable.Empty<ResultEntry>(), coverageThreshold, out trackId))
            {
                return RequiresRetag(avQueryResult.Video?.ResultEntries ?? Enumerable.Empty<ResultEntry>(), coverageThreshold, out trackId);
            }

            return true;
        }

        /// <summary>
        /// Check whether a given query result entries require a re-tag
        /// </summary>
        /// <param name="resultEntries">Result entries</param>
        /// <param name="coverageThreshold">Coverage threshold</param>
        /// <param name="trackId">Matched track id</param>
        /// <returns>Whether a match was found</returns>
        public static bool RequiresRetag(IEnumerable<ResultEntry> resultEntries, double coverageThreshold, out string trackId)
        {
            // trackId stays null whenever false is returned.
            trackId = null;
            var bestMatch = FilterBestMatch(resultEntries, coverageThreshold, true);

            if (!RequiresRetag(bestMatch))
            {
                return false;
            }

            trackId = bestMatch.Track.Id;
            return true;
        }

        private static bool RequiresRetag(ResultEntry entry)
        {
            if (entry == null)
            {
                return false;
            }

            // The field must be present and parse as a boolean true. bool.TryParse ignores case
            // and surrounding whitespace, so "True" counts, while any text that fails to parse
            // counts as false.
            return entry.Track.MetaFields.TryGetValue("retag", out string retag) && bool.TryParse(retag, out var value) && value;
        }
    }
}
