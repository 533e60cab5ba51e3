/*
 * Carries one advertisement id string as protobuf field 1, with the constructor skipped on
 * deserialization.
 */
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class GetAdvertisementByIdPayload
    {
        public GetAdvertisementByIdPayload(string id)
        {
            Id = id;
        }

        [ProtoMember(1)]
        public string Id { get; }
    }
}
