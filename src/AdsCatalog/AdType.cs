namespace SoundFingerprinting.Alsavio.AdsCatalog;

/// <summary>
/// Represents an ads media type.
/// Today they can be either from TV or from Podcasts.
/// </summary>
public enum AdType
{
    /// <summary>
    /// Default.
    /// </summary>
    None = 0,

    /// <summary>
    /// Podcast ads.
    /// </summary>
    Podcast = 1,

    /// <summary>
    /// TV ads.
    /// </summary>
    TV = 2
}
