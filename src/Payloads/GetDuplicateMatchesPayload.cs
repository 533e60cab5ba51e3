/*
 * Carries a match group id with offset and limit for paging, plus an optional discrete-length
 * flag, as four protobuf fields.
 */
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class GetDuplicateMatchesPayload
    {
        public GetDuplicateMatchesPayload(string matchGroupId, int offset, int limit, bool? withDiscreteLength)
        {
            MatchGroupId = matchGroupId;
            Offset = offset;
            Limit = limit;
            WithDiscreteLength = withDiscreteLength;
        }

        [ProtoMember(1)]
        public string MatchGroupId { get; }

        [ProtoMember(2)]
        public int Offset { get; }

        [ProtoMember(3)]
        public int Limit { get; }

        /// <summary>
        /// Null is not written to the wire, so a reader can tell an unset flag apart from false.
        /// </summary>
        [ProtoMember(4)]
        public bool? WithDiscreteLength { get; }
    }
}
