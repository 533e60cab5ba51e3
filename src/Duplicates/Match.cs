namespace SoundFingerprinting.Alsavio.Duplicates;

using ProtoBuf;

/// <summary>
/// Represents a matching pair.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class Match
{
    /// <summary>
    /// Create an instance of a match for a given query parameters.
    /// </summary>
    /// <param name="queryMatch">Query match from the input stream</param>
    /// <param name="resultMatch">Result match from the payload stream</param>
    public Match(CompletedStreamMatch queryMatch, CompletedStreamMatch resultMatch)
    {
        QueryMatch = queryMatch;
        ResultMatch = resultMatch;
    }

    /// <summary>
    /// Gets query match.
    /// </summary>
    [ProtoMember(1)]
    public CompletedStreamMatch QueryMatch { get; }

    /// <summary>
    /// Gets result match.
    /// </summary>
    [ProtoMember(2)]
    public CompletedStreamMatch ResultMatch { get; }

    /// <summary>
    /// Deconstruction to simplify objection deconstruction.
    /// </summary>
    /// <param name="queryMatch">Query stream match</param>
    /// <param name="resultMatch">Result stream match</param>
    public void Deconstruct(out CompletedStreamMatch queryMatch, out CompletedStreamMatch resultMatch)
    {
        queryMatch = QueryMatch;
        resultMatch = ResultMatch;
    }

    /// <inheritdoc cref="object.ToString"/>
    public override string ToString()
    {
        return $"Query: {QueryMatch}, Result: {ResultMatch}";
    }
}
