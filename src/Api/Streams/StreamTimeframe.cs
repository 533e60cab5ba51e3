using System;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api.Streams;

/// <summary>
/// Represents a stream timeframe model.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class StreamTimeframe
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StreamTimeframe"/> class.
    /// </summary>
    /// <param name="streamId">Stream Id.</param>
    /// <param name="start">Start.</param>
    /// <param name="end">End.</param>
    public StreamTimeframe(string streamId, DateTime start, DateTime end)
    {
        StreamId = streamId;
        Start = start;
        End = end;
    }
    
    /// <summary>
    /// Gets stream Id.
    /// </summary>
    [ProtoMember(1)]
    public string StreamId { get; }

    /// <summary>
    /// Gets stream start.
    /// </summary>
    [ProtoMember(2)]
    public DateTime Start { get; }

    /// <summary>
    /// Gets stream end.
    /// </summary>
    [ProtoMember(3)]
    public DateTime End { get; }

    /// <summary>
    /// Gets the length of stream search timeframe.
    /// </summary>
    public TimeSpan Length => End - Start;
}
