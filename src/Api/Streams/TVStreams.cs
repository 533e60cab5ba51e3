using System.Collections.Generic;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api.Streams;

/// <summary>
/// Represents a collection of TV streams.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class TVStreams
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TVStreams"/> class.
    /// </summary>
    /// <param name="results">Results.</param>
    /// <param name="totalCount">Total count of results.</param>
    public TVStreams(IEnumerable<TVStream> results, int totalCount)
    {
        Results = results;
        TotalCount = totalCount;
    }

    /// <summary>
    /// Gets TV stream results.
    /// </summary>
    [ProtoMember(1)]
    public IEnumerable<TVStream> Results { get; }

    /// <summary>
    /// Gets results total count.
    /// </summary>
    [ProtoMember(2)]
    public int TotalCount { get; }
}
