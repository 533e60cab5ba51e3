using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Represents the retrospective query parameters.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class RetrospectiveSearchQueryConfiguration
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RetrospectiveSearchQueryConfiguration"/> class.
    /// </summary>
    /// <param name="thresholdVotes">Gets a threshold votes (defaults to 2).</param>
    /// <param name="permittedGap">Gets a permitted gap in seconds (defaults to 1.5 seconds).</param>
    public RetrospectiveSearchQueryConfiguration(int thresholdVotes, double permittedGap)
    {
        ThresholdVotes = thresholdVotes;
        PermittedGap = permittedGap;
    }

    /// <summary>
    /// Gets a threshold votes (defaults to 2).
    /// </summary>
    [ProtoMember(1)]
    public int ThresholdVotes { get; }

    /// <summary>
    /// Gets a permitted gap in seconds (defaults to 1.5 seconds).
    /// </summary>
    [ProtoMember(2)]
    public double PermittedGap { get; }
}
