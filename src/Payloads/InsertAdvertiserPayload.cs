/*
 * Wraps one Advertiser as protobuf field 1; the constructor is skipped on deserialization.
 */
using ProtoBuf;
using SoundFingerprinting.Alsavio.Api.AdsCatalog;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class InsertAdvertiserPayload
    {
        public InsertAdvertiserPayload(Advertiser advertiser)
        {
            Advertiser = advertiser;
        }

        [ProtoMember(1)]
        public Advertiser Advertiser { get; }
    }
}
