using System.Collections.Generic;
using System.Linq;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Represents retrospective search result.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class RetrospectiveSearchResult
{
    /// <summary>
    /// Gets or sets a collection of matches.
    /// </summary>
    [ProtoMember(1)]
    public IEnumerable<StreamingMatch>? Matches { get; set; }

    /// <summary>
    /// Gets a value indicating whether query contains at least one match.
    /// </summary>
    public bool ContainsMatches => Matches is not null && Matches.Any();
}
