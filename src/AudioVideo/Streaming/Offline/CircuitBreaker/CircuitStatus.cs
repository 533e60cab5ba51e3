namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.CircuitBreaker;

/// <summary>
///  Status of a query circuit breaker.
/// </summary>
public enum CircuitStatus
{
    /// <summary>
    ///  Queries go through.
    /// </summary>
    Closed,

    /// <summary>
    ///  A query failed, and the back-off delay has not passed yet.
    /// </summary>
    Open,

    /// <summary>
    ///  A query failed, and the back-off delay has passed: the next query is a try.
    /// </summary>
    HalfOpen
}
