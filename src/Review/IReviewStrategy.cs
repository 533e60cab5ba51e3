namespace SoundFingerprinting.Alsavio.Review
{
    using global::SoundFingerprinting.Query;

    /// <summary>
    ///  Gives review hints for a result entry.
    /// </summary>
    public interface IReviewStrategy
    {
        /// <summary>
        /// Returns the review hint for a single result entry.
        /// </summary>
        ReviewStatus GetReviewHints(AVResultEntry resultEntry);
    }
}
