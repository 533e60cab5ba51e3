/*
 * Wraps one query result as a numbered pair of query-side and track-side match views that share
 * the same Id. It also chooses which of the two discrete coverage lengths to report, using the ad
 * length strategy to compare them.
 */
namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    using SoundFingerprinting.Query;

    public record MatchEntry(int Id, QueryMatchEntry QueryMatch, TrackMatchEntry TrackMatch)
    {
        public static MatchEntry FromResultEntry(int id, ResultEntry resultEntry) =>
            new(
                id,
                QueryMatchEntry.FromResultEntry(id, resultEntry),
                TrackMatchEntry.FromResultEntry(id, resultEntry));

        public double GetBestCoverageLength(IAdLengthStrategy adLengthStrategy)
        {
            double queryMatch = adLengthStrategy.GetMinLengthClosestToAdLength(QueryMatch.QueryDiscreteCoverageLength);
            double trackMatch = adLengthStrategy.GetMinLengthClosestToAdLength(TrackMatch.TrackDiscreteCoverageLength);

            // The two mapped values are only used for the comparison; the raw length from the
            // winning side is returned. On a tie, the track length wins.
            return queryMatch < trackMatch ? QueryMatch.QueryDiscreteCoverageLength : TrackMatch.TrackDiscreteCoverageLength;
        }

        /// <summary>
        /// Same rule as the instance method, applied to raw lengths so callers can use it without
        /// building a MatchEntry.
        /// </summary>
        public static double GetBestCoverageLength(
            IAdLengthStrategy adLengthStrategy,
            double queryDiscreteCoverageLength,
            double trackDiscreteCoverageLength)
        {
            double queryMatch = adLengthStrategy.GetMinLengthClosestToAdLength(queryDiscreteCoverageLength);
            double trackMatch = adLengthStrategy.GetMinLengthClosestToAdLength(trackDiscreteCoverageLength);

            return queryMatch < trackMatch ? queryDiscreteCoverageLength : trackDiscreteCoverageLength;
        }
    }
}
