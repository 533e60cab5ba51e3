using System;

namespace SoundFingerprinting.Alsavio.Api.Streams;

/// <summary>
/// Represents a stream error during querying and acquiring data.
/// </summary>
public class StreamError
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StreamError"/> class.
    /// </summary>
    /// <param name="errorMessage">Error message.</param>
    /// <param name="checkedAt">Checked at UTC.</param>
    /// <param name="retryCount">Retry count.</param>
    /// <param name="errorType">Error type.</param>
    public StreamError(string errorMessage, DateTime checkedAt, int retryCount, StreamErrorType errorType)
    {
        RetryCount = retryCount;
        ErrorType = errorType;
        CheckedAt = checkedAt;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Gets retry count.
    /// </summary>
    public int RetryCount { get; }

    /// <summary>
    /// Gets checked at UTC.
    /// </summary>
    public DateTime CheckedAt { get; }

    /// <summary>
    /// Gets error message.
    /// </summary>
    public string ErrorMessage { get; }

    /// <summary>
    /// Gets error type.
    /// </summary>
    public StreamErrorType ErrorType { get; }
}
