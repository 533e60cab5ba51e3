namespace SoundFingerprinting.Alsavio.Api.Streams;

/// <summary>
/// Type of a stream.
/// </summary>
public enum StreamType
{
    /// <summary>
    /// Stream that is pushed to the server by the client.
    /// </summary>
    Internal = 0,

    /// <summary>
    /// Stream that the server pulls from <see cref="CreateStream.StreamUrl"/>.
    /// </summary>
    External = 1
}
