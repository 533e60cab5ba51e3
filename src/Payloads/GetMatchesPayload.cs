/*
 * Wraps match query parameters in a protobuf contract; with SkipConstructor, deserialization fills
 * QueryParams without running the constructor.
 */
using ProtoBuf;
using SoundFingerprinting.Alsavio.AudioVideo.Query;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class GetMatchesPayload
    {
        public GetMatchesPayload(MatchesQueryParams queryParams)
        {
            QueryParams = queryParams;
        }

        [ProtoMember(1)]
        public MatchesQueryParams QueryParams { get; }
    }
}
