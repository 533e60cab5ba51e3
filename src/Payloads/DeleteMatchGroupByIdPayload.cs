/*
 * Carries one match group id string as protobuf field 1, and the constructor is skipped on
 * deserialization.
 */
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class DeleteMatchGroupByIdPayload
    {
        public DeleteMatchGroupByIdPayload(string matchGroupId)
        {
            MatchGroupId = matchGroupId;
        }

        [ProtoMember(1)]
        public string MatchGroupId { get; }
    }
}
