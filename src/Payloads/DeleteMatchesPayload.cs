/*
 * Wraps a DeleteMatchesQueryParams object as protobuf field 1, so that nested type must itself be
 * serializable by protobuf-net.
 */
using ProtoBuf;
using SoundFingerprinting.Alsavio.AudioVideo.Query;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class DeleteMatchesPayload
    {
        public DeleteMatchesPayload(DeleteMatchesQueryParams queryParams)
        {
            QueryParams = queryParams;
        }

        [ProtoMember(1)]
        public DeleteMatchesQueryParams QueryParams { get; }
    }
}
