namespace SoundFingerprinting.Alsavio.Duplicates;

/// <summary>
///  Strategy to find closest ad length to the length of the match.
/// </summary>
public interface IAdLengthStrategy
{
    /// <summary>
    ///  Validate if the length is close enough to an Ad length.
    /// </summary>
    /// <param name="length">Length of identified region</param>
    /// <param name="expected">Expected length of the identified region</param>
    /// <returns>True if the identified region corresponds to an ad, false otherwise</returns>
    bool IsAd(double length, out int expected);

    /// <summary>
    /// Find the region length difference that is closest to the region.
    /// </summary>
    /// <param name="length">Length of the matched region</param>
    /// <returns>Closest region length difference to a current region</returns>
    double GetMinLengthClosestToAdLength(double length);
}
