/*
 * Computes descriptive statistics for integer sequences: a running summary via
 * IntSummaryStatistics.Accept, then variance, standard deviation and standard error built on it.
 */
namespace SoundFingerprinting.Alsavio.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class MathExtensions
    {
        public static IntSummaryStatistics GetSummaryStatistics(this IEnumerable<int> values)
        {
            // Materializing once lets the sequence be walked several times without re-enumerating
            // the source.
            var listOfValues = values as IList<int> ?? values.ToList();
            if (!listOfValues.Any())
            {
                return new IntSummaryStatistics();
            }
            
            return listOfValues.Aggregate(new IntSummaryStatistics(), (acc, value) => acc.Accept(value));
        }

        public static IntExtendedStatistics GetExtendedStatistics(this IEnumerable<int> values, bool corrected = true)
        {
            var listOfValues = values as IList<int> ?? values.ToList();
            if (!(corrected || listOfValues.Any()))
            {
                throw new ArgumentOutOfRangeException(nameof(values), "Without Bessel's correction, at least one value is required");
            }

            var summaryStats = listOfValues.GetSummaryStatistics();

            // Correction divides by Count minus one, so fewer than two values, empty included, are
            // rejected.
            if (corrected && summaryStats.Count < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(values), "With Bessel's correction, at least two values are required");
            }

            // For 2, 4, 6: mean 4, squared deviations sum to 8, variance 8/2 = 4 corrected (8/3
            // otherwise), standard deviation 2, standard error 2/√3 ≈ 1.15.
            double variance = listOfValues.Sum(value => Math.Pow(value - summaryStats.Average, 2))
                              / (summaryStats.Count - (corrected ? 1 : 0));

            double standardDeviation = Math.Sqrt(variance);

            double standardError = standardDeviation / Math.Sqrt(summaryStats.Count);

            return new IntExtendedStatistics(summaryStats, variance, standardDeviation, standardError, corrected);
        }
    }
}
