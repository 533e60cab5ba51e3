using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Api.Streams;

/// <summary>
/// Represents a collection of streams.
/// </summary>
public class Streams
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Streams"/> class.
    /// </summary>
    /// <param name="results">Results.</param>
    /// <param name="totalCount">Total count of results.</param>
    public Streams(IEnumerable<Stream> results, int totalCount)
    {
        Results = results;
        TotalCount = totalCount;
    }

    /// <summary>
    /// Gets stream results.
    /// </summary>
    public IEnumerable<Stream> Results { get; }

    /// <summary>
    /// Gets results total count.
    /// </summary>
    public int TotalCount { get; }
}
