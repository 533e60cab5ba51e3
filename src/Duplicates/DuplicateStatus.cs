namespace SoundFingerprinting.Alsavio.Duplicates;

/// <summary>
/// Status of a duplicate match.
/// </summary>
public enum DuplicateStatus
{
    /// <summary>
    /// Match was not reviewed yet.
    /// </summary>
    New = 0,

    /// <summary>
    /// Match was confirmed as a duplicate.
    /// </summary>
    Confirmed = 1,

    /// <summary>
    /// Match was rejected.
    /// </summary>
    Rejected = 2
}
