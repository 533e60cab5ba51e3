/*
 * Carries a sequence of stream ids as repeated protobuf field 1; the constructor is skipped on
 * deserialization.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class GetStreamTimeframesPayload
    {
        public GetStreamTimeframesPayload(IEnumerable<string> streamIds)
        {
            StreamIds = streamIds;
        }

        [ProtoMember(1)]
        public IEnumerable<string> StreamIds { get; }
    }
}
