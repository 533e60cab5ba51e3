using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Query streaming result class.
/// </summary>
public class QueryStreamResult
{
    /// <summary>
    /// Gets or sets a query id.
    /// </summary>
    [MaxLength(64)]
    public string? Id { get; set; }

    /// <summary>
    /// Gets or sets the status of the search result.
    /// </summary>
    public QueryStreamResultStatus Status { get; set; }

    /// <summary>
    /// Gets or sets when the stream query was registered for processing.
    /// </summary>
    public DateTime RegisteredAt { get; set; }

    /// <summary>
    /// Gets or sets when the stream query was actually executed.
    /// </summary>
    public DateTime ExecutedAt { get; set; }

    /// <summary>
    /// Gets or sets all stream ids from the query.
    /// </summary>
    public IEnumerable<string>? StreamIds { get; set; }

    /// <summary>
    /// Gets or sets a collection of matches.
    /// </summary>
    public IEnumerable<StreamingMatch>? Matches { get; set; }

    /// <summary>
    /// Gets or sets all facets.
    /// </summary>
    public IEnumerable<Facet>? Facets { get; set; }

    /// <summary>
    /// Gets or sets total matches count.
    /// </summary>
    public int TotalMatchesCount { get; set; }

    /// <summary>
    /// Gets or sets any errors that have occured when querying per stream.
    /// </summary>
    public IEnumerable<QueryStreamError>? Errors { get; set; }

    /// <summary>
    /// Gets or sets path to the source of the query.
    /// </summary>
    public string? QuerySource { get; set; }

    /// <summary>
    /// Gets or sets the query length in seconds.
    /// </summary>
    public double QueryLength { get; set; }

    /// <summary>
    /// Gets or sets the used units.
    /// </summary>
    public double UsedUnits { get; set; }
}

/// <summary>
/// Represents a collection of <see cref="QueryStreamResult"/>.
/// </summary>
public class QueryStreamResults
{
    /// <summary>
    /// Gets the query stream results.
    /// </summary>
    public IEnumerable<QueryStreamResult>? Results { get; set; }

    /// <summary>
    /// Gets or sets the collection count.
    /// </summary>
    public int TotalCount { get; set; }
}
