namespace SoundFingerprinting.Alsavio.AudioVideo.Query;

using ProtoBuf;

/// <summary>
/// With SkipConstructor, protobuf-net builds instances without running the constructor and fills
/// members directly.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class DeleteMatchesQueryParams
{
    public DeleteMatchesQueryParams(string[] filters)
    {
        Filters = filters;
    }

    [ProtoMember(1)]
    public string[] Filters { get; }
}
