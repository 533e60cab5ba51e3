namespace SoundFingerprinting.Alsavio.Duplicates;

/// <summary>
/// Ad length strategy that floors the match length. 
/// </summary>
public class FloorAdLengthStrategy : IAdLengthStrategy
{
    /// <summary>
    /// Always returns true. 
    /// </summary>
    /// <param name="length">Length of a current match</param>
    /// <param name="expected">Expected length</param>
    /// <returns>True every time</returns>
    public bool IsAd(double length, out int expected)
    {
        // The cast truncates toward zero. For example, 29.9 becomes 29.
        expected = (int)length;
        return true;
    }

    /// <summary>
    /// Returns 0 as a minimum difference. 
    /// </summary>
    /// <param name="length">Length of a match</param>
    /// <returns>Always returns 0</returns>
    public double GetMinLengthClosestToAdLength(double length)
    {
        // Since every length is accepted, no distance is reported.
        return 0;
    }
}
