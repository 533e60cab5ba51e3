using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SoundFingerprinting.Alsavio.Api.Streams;

/// <summary>
/// Represents a model to create a stream for querying.
/// </summary>
public class CreateStream : IValidatableObject
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CreateStream"/> class.
    /// </summary>
    /// <param name="streamId">Stream Id.</param>
    /// <param name="type">Stream type.</param>
    /// <param name="streamUrl">Stream URL.</param>
    /// <param name="savePlaybackTrack">Save playback track.</param>
    public CreateStream(string streamId, StreamType type, string streamUrl, bool savePlaybackTrack)
    {
        StreamId = streamId;
        StreamUrl = streamUrl;
        SavePlaybackTrack = savePlaybackTrack;
        Type = type;
    }

    /// <summary>
    /// Gets stream Id.
    /// </summary>
    [Required]
    public string StreamId { get; }

    /// <summary>
    /// Gets stream type.
    /// </summary>
    /// <remarks>For <see cref="StreamType.External"/> you must specify <see cref="StreamUrl"/>.</remarks>
    [Required]
    public StreamType Type { get; }

    /// <summary>
    /// Gets the stream URL.
    /// </summary>
    [Url]
    public string? StreamUrl { get; }

    /// <summary>
    /// Gets whether the service should save the next X minutes as tracks.
    /// </summary>
    public bool SavePlaybackTrack { get; }

    /// <summary>
    /// Validate the operation.
    /// </summary>
    /// <param name="validationContext">Validation context.</param>
    /// <returns>Validation results.</returns>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (Type == StreamType.External && string.IsNullOrEmpty(StreamUrl))
        {
            yield return new ValidationResult("StreamUrl is mandatory for external streams");
        }
    }
}
