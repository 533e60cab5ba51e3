using System.Collections.Generic;
using SoundFingerprinting.Data;
using SoundFingerprinting.Alsavio.Api;
using SoundFingerprinting.Alsavio.Api.Streams;

namespace SoundFingerprinting.Alsavio;

/// <summary>
/// Methods responsible for managing stream based content registry.
/// </summary>
public interface IStreamingContentSearcher : IContentSearcher, IStreamingContentHashesResolver
{
    /// <summary>
    /// Gets all available streams.
    /// </summary>
    /// <returns>Collection of stream Ids.</returns>
    IEnumerable<string> GetAvailableStreams();

    /// <summary>
    /// Gets streaming timeframe pairs.
    /// </summary>
    /// <param name="streamIds">List of stream ids.</param>
    /// <returns>Collection of <see cref="StreamTimeframe"/>, which correspond to underlying start/end pairs.</returns>
    IEnumerable<StreamTimeframe> GetStreamTimeframes(IEnumerable<string> streamIds);
    
    /// <summary>
    /// Queries several streams at the same time.
    /// </summary>
    /// <param name="streamIds">Stream ids.</param>
    /// <param name="hashes">Hashes to query.</param>
    /// <param name="queryConfiguration">Configuration of the retrospective search.</param>
    /// <returns>Retrospective matches.</returns>
    RetrospectiveSearchResult QueryStreams(IEnumerable<string> streamIds, Hashes hashes, RetrospectiveSearchQueryConfiguration queryConfiguration);

    /// <summary>
    /// Deletes stream from the registry.
    /// </summary>
    /// <param name="streamId">Stream id to delete.</param>
    void DeleteStream(string streamId);
}
