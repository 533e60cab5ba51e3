/*
 * Immutable bundle of an integer sample's summary statistics plus variance, standard deviation and
 * standard error.
 */
namespace SoundFingerprinting.Alsavio.Utils
{
    public class IntExtendedStatistics
    {
        public IntExtendedStatistics(IntSummaryStatistics summaryStatistics, double variance, double standardDeviation, double standardError, bool isCorrected)
        {
            SummaryStatistics = summaryStatistics;
            Variance = variance;
            StandardDeviation = standardDeviation;
            StandardError = standardError;
            IsCorrected = isCorrected;
        }

        public IntSummaryStatistics SummaryStatistics { get; }

        public double Variance { get; }

        public double StandardDeviation { get; }

        public double StandardError { get; }

        /// <summary>
        /// True when the variance was divided by Count minus one rather than by Count.
        /// </summary>
        public bool IsCorrected { get; }
    }
}
