namespace SoundFingerprinting.Alsavio.Api.Streams;

/// <summary>
/// Type of a stream error.
/// </summary>
public enum StreamErrorType
{
    /// <summary>
    /// Stream could not be reached.
    /// </summary>
    Connection = 0,

    /// <summary>
    /// Stream media could not be decoded.
    /// </summary>
    Decoding = 1
}
