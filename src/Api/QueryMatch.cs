using System;
using System.ComponentModel.DataAnnotations;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Class representing atomic query match.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class QueryMatch
{
    /// <summary>
    /// Query match class constructor.
    /// </summary>
    /// <param name="queryMatchId">Query match id.</param>
    /// <param name="coverage">Coverage.</param>
    /// <param name="matchedAt">Query matched at.</param>
    public QueryMatch(string queryMatchId, Coverage coverage, DateTime matchedAt)
    {
        QueryMatchId = queryMatchId;
        Coverage = coverage;
        MatchedAt = matchedAt;
    }

    /// <summary>
    /// Gets id of the query match.
    /// </summary>
    [Required]
    [ProtoMember(1)]
    public string QueryMatchId { get; }

    /// <summary>
    /// Gets query matched at boundary (Date and Time).
    /// </summary>
    [Required]
    [ProtoMember(2)]
    public DateTime MatchedAt { get; }

    /// <summary>
    /// Gets information about query and track coverage.
    /// </summary>
    [Required]
    [ProtoMember(3)]
    public Coverage Coverage { get; }
}
