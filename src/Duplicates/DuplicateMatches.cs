namespace SoundFingerprinting.Alsavio.Duplicates;

using System.Collections.Generic;
using System.Linq;

using ProtoBuf;

/// <summary>
/// Represents the duplicate matches.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class DuplicateMatches
{
    /// <summary>
    /// The field itself is the serialized member because Matches has no setter.
    /// </summary>
    [ProtoMember(1)]
    private readonly List<DuplicateMatch> matches;
    
    /// <summary>
    /// Initializes an instance of the <see cref="DuplicateMatches"/> class.
    /// </summary>
    /// <param name="matches">Matched duplicates</param>
    /// <param name="totalCount">Total count of the matched duplicates</param>
    public DuplicateMatches(IEnumerable<DuplicateMatch> matches, int totalCount)
    {
        TotalCount = totalCount;
        // This takes a snapshot, so later changes to the source sequence are not seen.
        this.matches = matches.ToList();
    }
    
    /// <summary>
    /// Returns the stored list, not a copy.
    /// </summary>
    public IEnumerable<DuplicateMatch> Matches
    {
        get { return matches; }
    }

    /// <summary>
    /// Gets total count of the identified matches.
    /// </summary>
    [ProtoMember(2)]
    public int TotalCount { get; }
}
