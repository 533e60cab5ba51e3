namespace SoundFingerprinting.Alsavio.Review
{
    using System.Linq;

    using global::SoundFingerprinting.Query;

    /// <summary>
    /// Review strategy used to mark candidates for manual review in case there are video overlays detected in the query.
    /// </summary>
    public class VideoOverlaysReviewStrategy : IReviewStrategy
    {
        /// <summary>
        ///  Get review hints for a given AV entry.
        /// </summary>
        /// <param name="resultEntry">
        /// AV Entry
        /// </param>
        /// <returns>
        /// Review recommendation when the audio match has no inner gaps and there is no video match, otherwise none
        /// </returns>
        public ReviewStatus GetReviewHints(AVResultEntry resultEntry)
        {
            // Without an audio match there is nothing to judge.
            if (resultEntry.Audio == null)
            {
                return ReviewStatus.None;
            }

            // Any track gap, or any query gap not on an edge, means the audio match is not
            // continuous, so no hint is given.
            if (resultEntry.Audio.Coverage.TrackGaps.Any() || resultEntry.Audio.Coverage.QueryGaps.Any(a => !a.IsOnEdge))
            {
                return ReviewStatus.None;
            }

            // Continuous audio with no video match is flagged for review.
            if (resultEntry.Video == null)
            {
                return ReviewStatus.ReviewRecommended;
            }

            return ReviewStatus.None;
        }
    }
}
