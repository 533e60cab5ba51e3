using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace SoundFingerprinting.Alsavio.Api.AdsCatalog;

/// <summary>
/// Represents a collection of advertisements matching a set of criteria.
/// </summary>
public class Advertisements
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Advertisements"/> class.
    /// </summary>
    /// <param name="results">Found matches.</param>
    /// <param name="totalCount">Total matches count.</param>
    /// <param name="facets">Facets.</param>
    /// <param name="cursor">Cursor to navigate search results.</param>
    public Advertisements(IEnumerable<Advertisement> results, int totalCount, IEnumerable<Facet> facets, Cursor cursor)
    {
        Results = results;
        TotalCount = totalCount;
        Facets = facets;
        Cursor = cursor;
    }

    /// <summary>
    /// Gets found results.
    /// </summary>
    [Required]
    public IEnumerable<Advertisement> Results { get; }

    /// <summary>
    /// Gets total count.
    /// </summary>
    [Required]
    public int TotalCount { get; }

    /// <summary>
    /// Gets facets.
    /// </summary>
    [Required]
    public IEnumerable<Facet> Facets { get; }

    /// <summary>
    /// Gets cursor.
    /// </summary>
    [Required]
    public Cursor Cursor { get; }

    /// <summary>
    /// Gets results count.
    /// </summary>
    [Required]
    public int Count => Results.Count();
}
