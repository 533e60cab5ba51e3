/*
 * Carries one advertiser website URL as protobuf field 1, with the constructor skipped on
 * deserialization.
 */
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class GetAdvertiserByWebsitePayload
    {
        public GetAdvertiserByWebsitePayload(string url)
        {
            Url = url;
        }

        [ProtoMember(1)]
        public string Url { get; }
    }
}
