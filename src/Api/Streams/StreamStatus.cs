namespace SoundFingerprinting.Alsavio.Api.Streams;

/// <summary>
/// Status of a stream.
/// </summary>
public enum StreamStatus
{
    /// <summary>
    /// Stream is being queried.
    /// </summary>
    Active = 0,

    /// <summary>
    /// Stream is not queried anymore.
    /// </summary>
    Stopped = 1,

    /// <summary>
    /// Stream could not be queried, see <see cref="Stream.Error"/>.
    /// </summary>
    Error = 2
}
