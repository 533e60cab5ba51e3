/*
 * Carries one integer, SinceSeconds, as protobuf field 1; protobuf-net builds instances without
 * calling the constructor.
 */
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public sealed class AlsavioClusterDetailsPayload
    {
        public AlsavioClusterDetailsPayload(int sinceSeconds)
        {
            SinceSeconds = sinceSeconds;
        }

        [ProtoMember(1)]
        public int SinceSeconds { get; }
    }
}
