namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Class of a media url.
/// </summary>
public enum MediaUrlClass
{
    /// <summary>
    /// Url to the original media.
    /// </summary>
    Original = 0,

    /// <summary>
    /// Url to a preview of the media.
    /// </summary>
    Preview = 1
}
