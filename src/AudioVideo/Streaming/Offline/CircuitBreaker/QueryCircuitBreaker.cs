/*
 * Wraps a query service and tracks whether its last call failed. Each outcome is reported to a
 * backoff policy that decides when a retry is allowed. Query never blocks by itself, so callers
 * are expected to check Status and RemainingDelay first.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.CircuitBreaker;

using System;

using Command;
using SoundFingerprinting.Data;
using SoundFingerprinting.Alsavio.AudioVideo.Query;
using SoundFingerprinting.Query;

internal class QueryCircuitBreaker : IQueryCircuitBreaker, IAVQueryFingerprintService
{
    private readonly IAVQueryFingerprintService queryService;

    private readonly IBackoffPolicy backoffPolicy;
    private bool failed = false;

    internal QueryCircuitBreaker(IAVQueryFingerprintService queryService, IBackoffPolicy backoffPolicy)
    {
        this.queryService = queryService;
        this.backoffPolicy = backoffPolicy;
    }

    public QueryCircuitBreaker(IAVQueryFingerprintService queryService)
        : this(queryService, new RandomExponentialBackoffPolicy())
    {
    }

    public CircuitStatus Status
    {
        get
        {
            if (failed)
            {
                // After a failure, the circuit reports HalfOpen once the backoff policy permits a
                // retry, and Open until then. Before any call, or after a success, it reports
                // Closed.
                return backoffPolicy.CanRetry ? CircuitStatus.HalfOpen : CircuitStatus.Open;
            }

            return CircuitStatus.Closed;
        }
    }

    public TimeSpan RemainingDelay => backoffPolicy.RemainingDelay;

    public QueryResult Query(Hashes fingerprints) => Invoke(() => queryService.Query(fingerprints));

    /// <summary>
    /// Any exception marks the failure and is rethrown with its original stack trace. A success
    /// clears the flag and resets the backoff policy.
    /// </summary>
    private T Invoke<T>(Func<T> func)
    {
        try
        {
            T response = func.Invoke();
            failed = false;
            backoffPolicy.Success();
            return response;
        }
        catch
        {
            failed = true;
            backoffPolicy.Failure();
            throw;
        }
    }
}
