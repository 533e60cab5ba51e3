using System.ComponentModel.DataAnnotations;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Query streaming error.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class QueryStreamError
{
    /// <summary>
    /// Gets stream id to which error corresponds.
    /// </summary>
    [ProtoMember(1)]
    [MaxLength(64)]
    public string? StreamId { get; set; }

    /// <summary>
    /// Gets an error that has occurred.
    /// </summary>
    [ProtoMember(2)]
    public string? Error { get; set; }
}
