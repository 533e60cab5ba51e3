/*
 * Wraps one Advertisement as protobuf field 1, so that type must itself be serializable by
 * protobuf-net.
 */
using ProtoBuf;
using SoundFingerprinting.Alsavio.Api.AdsCatalog;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]   
    public class InsertAdvertisementPayload
    {
        public InsertAdvertisementPayload(Advertisement advertisement)
        {
            Advertisement = advertisement;
        }

        [ProtoMember(1)]
        public Advertisement Advertisement { get; }
    }
}
