/*
 * Carries a batch of fingerprint hashes, each in a HashWrapper, with a vote threshold, include and
 * exclude metadata filters and a media type, all as protobuf fields.
 */
using ProtoBuf;
using SoundFingerprinting.Data;
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public sealed class BatchedQueryPayload
    {
        public BatchedQueryPayload(IEnumerable<HashWrapper> hashes, int thresholdVotes, IDictionary<string, string> yesMetaFieldsFilter, IDictionary<string, string> noMetaFieldsFilter, MediaType mediaType)
        {
            Hashes = hashes;
            ThresholdVotes = thresholdVotes;
            YesMetaFieldsFilter = yesMetaFieldsFilter;
            NoMetaFieldsFilter = noMetaFieldsFilter;
            MediaType = mediaType;
        }

        [ProtoMember(1)]
        public IEnumerable<HashWrapper> Hashes { get; }

        [ProtoMember(2)]
        public int ThresholdVotes { get; }

        [ProtoMember(4)]
        public IDictionary<string, string> YesMetaFieldsFilter { get; }

        /// <summary>
        /// Tag 6 is declared before tag 5, and tag 3 is absent; protobuf matches members by number,
        /// not declaration order, so changing a number breaks agreement with the reading side.
        /// </summary>
        [ProtoMember(6)]
        public IDictionary<string, string> NoMetaFieldsFilter { get; }

        [ProtoMember(5)]
        public MediaType MediaType { get; }
    }
}
