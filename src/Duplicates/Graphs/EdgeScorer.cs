/*
 * Turns lengths into scores. A length the ad-length strategy recognizes maps to a fixed,
 * non-linear table score, and any other length scores as itself.
 */
using System;
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    public class EdgeScorer : IEdgeScorer
    {
        // score is not a linear function!
        private readonly Dictionary<int, double> scores = new Dictionary<int, double>
        {
            [5] = 5,
            [10] = 15,
            [15] = 30,
            [30] = 45,
            [45] = 60,
            [60] = 75,
            [75] = 90,
            [90] = 115,
            [120] = 140
        };

        private readonly IAdLengthStrategy adLengthStrategy;

        public EdgeScorer(IAdLengthStrategy adLengthStrategy)
        {
            this.adLengthStrategy = adLengthStrategy;
        }

        public double GetEdgeScore(double length)
        {
            if (!adLengthStrategy.IsAd(length, out int value))
            {
                return length;
            }

            // The value must be a key of scores or the lookup throws. For example, value 30 with a
            // strategy result of 0.4 scores 45 - 0.4 = 44.6, and any result above 1 subtracts only
            // 1.
            return scores[value] - Math.Min(1, adLengthStrategy.GetMinLengthClosestToAdLength(length));
        }

        public double GetStitchScore(double left, double right, double stitchLength)
        {
            var stitchScore = GetEdgeScore(stitchLength);
            var scoreLeft = GetEdgeScore(left);
            var scoreRight = GetEdgeScore(right);

            // Stitching scores positive only when the joined length is worth more than both parts
            // scored separately.
            return stitchScore - scoreLeft - scoreRight;
        }
    }
}
