namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Status of a stream query.
/// </summary>
public enum QueryStreamResultStatus
{
    /// <summary>
    /// Query is registered and waits to be processed.
    /// </summary>
    Pending = 0,

    /// <summary>
    /// Query has been processed.
    /// </summary>
    Completed = 1,

    /// <summary>
    /// Query failed, see <see cref="QueryStreamResult.Errors"/>.
    /// </summary>
    Failed = 2
}
