/*
 * Carries one stream id string as protobuf field 1, with the constructor skipped on
 * deserialization.
 */
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class DeleteStreamPayload
    {
        public DeleteStreamPayload(string streamId)
        {
            StreamId = streamId;
        }

        [ProtoMember(1)]
        public string StreamId { get; }
    }
}
