namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Represents a facet value order.
/// </summary>
public enum FacetValueOrder
{
    /// <summary>
    /// Descending order by name.
    /// </summary>
    Descending = 1,

    /// <summary>
    /// Ascending order by name.
    /// </summary>
    Ascending = 2
}
