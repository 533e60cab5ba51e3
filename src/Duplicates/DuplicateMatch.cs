namespace SoundFingerprinting.Alsavio.Duplicates;

using System;

using ProtoBuf;

/// <summary>
/// Represents an Ad or a Duplicate matched on the radio or television.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class DuplicateMatch
{
    /// <summary>
    /// Creates a match instance.
    /// </summary>
    /// <param name="id">Match ID</param>
    /// <param name="matchGroupId">Match group ID</param>
    /// <param name="streamId">Stream ID</param>
    /// <param name="startsAt">Date and Time when the match starts at</param>
    /// <param name="length">Length of the match</param>
    /// <param name="hasDiscreteLength">Whether this identified match has a discrete length</param>
    /// <param name="status">Match status</param>
    public DuplicateMatch(string id, string matchGroupId, string streamId, DateTime startsAt, double length, bool? hasDiscreteLength, DuplicateStatus status)
    {
        Id = id;
        MatchGroupId = matchGroupId;
        StreamId = streamId;
        StartsAt = startsAt;
        Length = length;
        // Null is kept separate from false. It is passed through unchanged.
        HasDiscreteLength = hasDiscreteLength;
        Status = status;
    }

    /// <summary>
    /// Gets unique global Id for the identified match.
    /// </summary>
    [ProtoMember(1)]
    public string Id { get; }

    /// <summary>
    /// Gets unique Id for the group this match belongs to.
    /// </summary>
    [ProtoMember(2)]
    public string MatchGroupId { get; }

    /// <summary>
    /// Gets InputStream Id.
    /// </summary>
    [ProtoMember(3)]
    public string StreamId { get; }

    /// <summary>
    /// Gets identified match start date and time.
    /// </summary>
    [ProtoMember(4)]
    public DateTime StartsAt { get; }

    /// <summary>
    /// Gets identified match length.
    /// </summary>
    [ProtoMember(5)]
    public double Length { get; }

    /// <summary>
    /// Gets whether this identified match has a discrete length.
    /// </summary>
    [ProtoMember(6)]
    public bool? HasDiscreteLength { get; }

    /// <summary>
    /// Gets match status. 
    /// </summary>
    [ProtoMember(7)]
    public DuplicateStatus Status { get; }

    /// <inheritdoc cref="Object.ToString"/>
    public override string ToString()
    {
        // The end is derived rather than stored. For example, a start of 12:00:00 with a length of
        // 30.5 prints an end of 12:00:30.500.
        return $"[{Length:0.000} sec from {StartsAt:O} to {StartsAt.AddSeconds(Length):O} on {StreamId}]";
    }

    /// <summary>
    /// Returns a new instance with every other field copied. The current instance is left
    /// unchanged.
    /// </summary>
    public DuplicateMatch WithStatus(DuplicateStatus status)
    {
        return new DuplicateMatch(Id, MatchGroupId, StreamId, StartsAt, Length, HasDiscreteLength, status);
    }
}
