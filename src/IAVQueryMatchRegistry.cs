using System.Collections.Generic;
using SoundFingerprinting.Alsavio.Api;
using SoundFingerprinting.Alsavio.AudioVideo.Query;

namespace SoundFingerprinting.Alsavio;

/// <summary>
/// Registry of query matches.
/// </summary>
public interface IAVQueryMatchRegistry
{
    /// <summary>
    /// Registers query matches (a match whose id exists replaces it).
    /// </summary>
    /// <param name="queryMatches">Query matches.</param>
    /// <param name="meta">Meta fields of the registration.</param>
    void RegisterMatches(IEnumerable<AVQueryMatch> queryMatches, IDictionary<string, string> meta);

    /// <summary>
    /// Registers core query matches.
    /// </summary>
    /// <param name="queryMatches">Query matches.</param>
    /// <param name="meta">Meta fields of the registration.</param>
    void RegisterMatches(IEnumerable<SoundFingerprinting.Query.AVQueryMatch> queryMatches, IDictionary<string, string> meta);

    /// <summary>
    /// Gets a page of query matches.
    /// </summary>
    /// <param name="queryParams">Query parameters (filters and cursor).</param>
    /// <returns>Query matches with the cursor of the next page.</returns>
    AVQueryMatches GetMatches(MatchesQueryParams queryParams);

    /// <summary>
    /// Deletes query matches.
    /// </summary>
    /// <param name="queryParams">Delete parameters (filters).</param>
    /// <returns>Number of deleted matches.</returns>
    int DeleteMatches(DeleteMatchesQueryParams queryParams);
}
