using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SoundFingerprinting.Alsavio.Api.AdsCatalog;

/// <summary>
/// Represents a collection of advertisers matching a set of criteria.
/// </summary>
public class Advertisers
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Advertisers"/> class.
    /// </summary>
    /// <param name="results">Found results.</param>
    /// <param name="totalCount">Total count advertisers.</param>
    public Advertisers(IEnumerable<Advertiser> results, int totalCount)
    {
        Results = results;
        TotalCount = totalCount;
    }

    /// <summary>
    /// Gets found results.
    /// </summary>
    [Required]
    public IEnumerable<Advertiser> Results { get; }

    /// <summary>
    /// Gets total count.
    /// </summary>
    [Required]
    public int TotalCount { get; }
}
