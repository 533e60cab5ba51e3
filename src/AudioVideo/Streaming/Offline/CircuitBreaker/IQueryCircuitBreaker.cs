namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.CircuitBreaker;

using System;

/// <summary>
///  Circuit breaker around queries.
/// </summary>
public interface IQueryCircuitBreaker
{
    /// <summary>
    ///  Gets the status of the circuit.
    /// </summary>
    CircuitStatus Status { get; }

    /// <summary>
    ///  Gets the delay remaining before the next try.
    /// </summary>
    TimeSpan RemainingDelay { get; }
}
