namespace SoundFingerprinting.Alsavio.Duplicates;

using System;

using ProtoBuf;

/// <summary>
/// Represents a finished match, while for a specific query for a given stream. 
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class CompletedStreamMatch
{
    /// <summary>
    /// Create an instance of match.
    /// </summary>
    /// <param name="streamId">ID of the stream</param>
    /// <param name="start">Query result start</param>
    /// <param name="end">Query result end</param>
    /// <param name="length">Query result length</param>
    public CompletedStreamMatch(string streamId, DateTime start, DateTime end, TimeSpan length)
    {
        StreamId = streamId;
        Start = start;
        End = end;
        Length = length;
    }

    /// <summary>
    /// Gets StreamID for which this match was found.
    /// </summary>
    [ProtoMember(1)]
    public string StreamId { get; }

    /// <summary>
    /// Gets match start.
    /// </summary>
    [ProtoMember(2)]
    public DateTime Start { get; }

    /// <summary>
    /// Gets match end.
    /// </summary>
    [ProtoMember(3)]
    public DateTime End { get; }

    /// <summary>
    /// Gets match length.
    /// </summary>
    [ProtoMember(4)]
    public TimeSpan Length { get; }

    /// <inheritdoc cref="Object.ToString"/>
    public override string ToString()
    {
        // Length is printed in seconds with three decimals. Start and End use the round-trip "O"
        // format.
        return $"[{Length.TotalSeconds:0.000} sec from {Start:O} to {End:O} on {StreamId}]";
    }
}
