namespace SoundFingerprinting.Alsavio.Duplicates;

/// <summary>
/// Represents a split region.
/// </summary>
/// <param name="TrackId">Track ID</param>
/// <param name="StartsAt">Region start time in seconds</param>
/// <param name="Length">Region length in seconds</param>
public record SplitRegion(string TrackId, double StartsAt, double Length);
