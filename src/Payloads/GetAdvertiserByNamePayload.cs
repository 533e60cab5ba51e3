/*
 * Carries one advertiser name string as protobuf field 1, with the constructor skipped on
 * deserialization.
 */
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class GetAdvertiserByNamePayload
    {
        public GetAdvertiserByNamePayload(string name)
        {
            Name = name;
        }

        [ProtoMember(1)]
        public string Name { get; }
    }
}
