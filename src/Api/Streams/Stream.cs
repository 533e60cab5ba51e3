using System;

namespace SoundFingerprinting.Alsavio.Api.Streams;

/// <summary>
/// Represents a stream type.
/// </summary>
public class Stream
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Stream"/> class.
    /// </summary>
    /// <param name="streamId">Stream Id.</param>
    /// <param name="streamUrl">Stream URL.</param>
    /// <param name="savePlaybackTrack">Should playback track be saved.</param>
    /// <param name="streamType">Stream type.</param>
    /// <param name="createdAt">Created at.</param>
    /// <param name="lastQueryTime">Last query time.</param>
    /// <param name="status">Stream status.</param>
    /// <param name="error">Error if any.</param>
    public Stream(string streamId, string streamUrl, bool savePlaybackTrack, StreamType streamType, DateTime createdAt, DateTime lastQueryTime, StreamStatus status, StreamError error)
    {
        StreamId = streamId;
        StreamUrl = streamUrl;
        SavePlaybackTrack = savePlaybackTrack;
        StreamType = streamType;
        CreatedAt = createdAt;
        LastQueryTime = lastQueryTime;
        Status = status;
        Error = error;
    }

    /// <summary>
    /// Gets stream Id.
    /// </summary>
    public string StreamId { get; }

    /// <summary>
    /// Gets stream URL.
    /// </summary>
    public string? StreamUrl { get; }

    /// <summary>
    /// Gets flag indicating whether playback track should be saved or not.
    /// </summary>
    public bool SavePlaybackTrack { get; }

    /// <summary>
    /// Gets stream type.
    /// </summary>
    public StreamType StreamType { get; }

    /// <summary>
    /// Gets when the stream was created.
    /// </summary>
    public DateTime CreatedAt { get; }

    /// <summary>
    /// Gets last query time.
    /// </summary>
    public DateTime LastQueryTime { get; }

    /// <summary>
    /// Gets stream status.
    /// </summary>
    public StreamStatus Status { get; }

    /// <summary>
    /// Gets any errors during stream processing.
    /// </summary>
    public StreamError? Error { get; }
}
