using System;
using System.ComponentModel.DataAnnotations;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Class representing atomic query match.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class StreamingMatch
{
    /// <summary>
    /// Gets or sets id of the match (Track Id or Track Ids (if merged)).
    /// </summary>
    [ProtoMember(1)]
    [MaxLength(64)]
    public string? Id { get; set; }

    /// <summary>
    /// Gets or sets id of the stream being queried.
    /// </summary>
    [ProtoMember(2)]
    [MaxLength(64)]
    public string? StreamId { get; set; }

    /// <summary>
    /// Gets or sets when the query was matched.
    /// </summary>
    [ProtoMember(3)]
    public DateTime MatchedAt { get; set; }

    /// <summary>
    /// Gets or sets absolute start of the match for the query.
    /// </summary>
    [ProtoMember(4)]
    public double QueryMatchStartsAt { get; set; }

    /// <summary>
    /// Gets or sets contiguous coverage in seconds of the query.
    /// </summary>
    [ProtoMember(5)]
    public double QueryCoverageLength { get; set; }

    /// <summary>
    /// Gets or sets de facto length of the query in seconds.
    /// </summary>
    [ProtoMember(6)]
    public double QueryLength { get; set; }

    /// <summary>
    /// Gets query coverage in range from [0, 1].
    /// </summary>
    public double QueryCoverage => Math.Min(1, QueryCoverageLength / QueryLength);
}
