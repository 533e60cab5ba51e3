namespace SoundFingerprinting.Alsavio.Duplicates;

using System;
using System.Linq;

/// <summary>
///  Strategy to find closest ad length to the length of the match.
/// </summary>
public class AdLengthStrategy : IAdLengthStrategy
{
    private readonly int[] discreteLengths;
    private readonly double[][] adLengthDeviationRanges;

    /// <summary>
    ///  Creates instance of Ad equality strategy.
    /// </summary>
    /// <param name="discreteLengths">Minimum lengths</param>
    /// <param name="allowedDeviations">Allowed deviations</param>
    public AdLengthStrategy(int[] discreteLengths, double[] allowedDeviations)
    {
        // The two arrays are paired by index, so each discrete length needs exactly one deviation.
        if (discreteLengths.Length != allowedDeviations.Length)
        {
            throw new ArgumentException("Length of discrete lengths is not equal to allowed deviations");
        }
        
        this.discreteLengths = discreteLengths;

        adLengthDeviationRanges = new double[discreteLengths.Length][];
        for (int i = 0; i < discreteLengths.Length; i++)
        {
            // Each range is closed on both ends. For example, 30 with a deviation of 3 accepts 27
            // through 33.
            var lowerBound = discreteLengths[i] - allowedDeviations[i];
            var upperBound = discreteLengths[i] + allowedDeviations[i];
            adLengthDeviationRanges[i] = new[] { lowerBound, upperBound };
        }
    }

    /// <summary>
    ///  Validate if the length is close enough to an Ad length enough.
    /// </summary>
    /// <param name="length">Length of identified region</param>
    /// <param name="expected">Expected length of the identified region</param>
    /// <returns>True if the identified region corresponds to an ad, false otherwise</returns>
    public bool IsAd(double length, out int expected)
    {
        // The first range containing the length wins, so the order of the lengths matters if
        // ranges overlap.
        for (var i = 0; i < discreteLengths.Length; i++)
        {
            var minLength = adLengthDeviationRanges[i][0];
            var maxLength = adLengthDeviationRanges[i][1];
            if (length >= minLength && length <= maxLength)
            {
                expected = discreteLengths[i];
                return true;
            }
        }

        // Zero means that no range matched.
        expected = 0;
        return false;
    }
    
    /// <summary>
    /// Find the region length difference that is closest to the region. 
    /// </summary>
    /// <param name="length">Length of the matched region</param>
    /// <returns>Closest region length difference to a current region</returns>
    public double GetMinLengthClosestToAdLength(double length)
    {
        // Only the last range is checked here, so the lengths must be ascending. Anything above
        // the top bound counts as zero distance.
        if (length > adLengthDeviationRanges.Last()[1])
        {
            return 0;
        }
        
        // For example, with lengths {5, 10, 15}, a length of 12 gives 2.
        return discreteLengths.Select(region => Math.Abs(length - region)).Min();
    }
}
