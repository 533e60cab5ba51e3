namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Query streaming result cost class.
/// </summary>
public class RetrospectiveSearchCost
{
    /// <summary>
    /// Gets or sets the cost of the query in units.
    /// </summary>
    public double Units { get; set; }

    /// <summary>
    /// Gets or sets the query length.
    /// </summary>
    public double MediaLength { get; set; }

    /// <summary>
    /// Gets or sets the number of streams searched.
    /// </summary>
    public int StreamsCount { get; set; }
}
