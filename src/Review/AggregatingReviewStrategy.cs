/*
 * Merges the review hints of several strategies into one flags value by asking each strategy about
 * the same result entry and OR-ing their answers.
 */
namespace SoundFingerprinting.Alsavio.Review
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using global::SoundFingerprinting.Query;

    /// <summary>
    ///  Review strategy used to aggregate combined result by using 
    ///  Flags enumeration
    /// </summary>
    public class AggregatingReviewStrategy : IReviewStrategy
    {
        /// <summary>
        /// This sequence is enumerated again on every GetReviewHints call.
        /// </summary>
        private readonly IEnumerable<IReviewStrategy> reviewStrategies;

        public AggregatingReviewStrategy(IEnumerable<IReviewStrategy> reviewStrategies) => this.reviewStrategies = reviewStrategies;

        /// <summary>
        /// Starts from None, so an empty strategy list yields None. For example, if the strategies
        /// return None and ReviewRecommended, the result is ReviewRecommended.
        /// </summary>
        public ReviewStatus GetReviewHints(AVResultEntry resultEntry) =>
            this.reviewStrategies.Aggregate(ReviewStatus.None, (seed, value) => seed | value.GetReviewHints(resultEntry));
    }
}
