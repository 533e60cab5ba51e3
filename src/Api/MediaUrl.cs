namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Represents a signed url to a media type.
/// </summary>
public class MediaUrl
{
    /// <summary>
    /// Media Url class constructor.
    /// </summary>
    /// <param name="class">Url class.</param>
    /// <param name="url">Url.</param>
    /// <param name="mediaType">Media type url relates to.</param>
    public MediaUrl(MediaUrlClass @class, string url, string mediaType)
    {
        Class = @class;
        Url = url;
        MediaType = mediaType;
    }

    /// <summary>
    /// Gets the url class.
    /// </summary>
    public MediaUrlClass Class { get; }

    /// <summary>
    /// Gets an url.
    /// </summary>
    public string Url { get; }

    /// <summary>
    /// Gets media type url relates to.
    /// </summary>
    public string MediaType { get; }
}
