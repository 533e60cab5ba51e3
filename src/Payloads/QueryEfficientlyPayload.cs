/*
 * Carries a hash set, a vote threshold, include and exclude metadata filters and a path
 * reconstruction strategy as protobuf fields one to five.
 */
using ProtoBuf;
using SoundFingerprinting.Data;
using SoundFingerprinting.LCS;
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class QueryEfficientlyPayload
    {
        /// <summary>
        /// Unlike BatchedQueryPayload, this takes a single Hashes object rather than wrapped hash
        /// arrays, and it carries a strategy instead of a media type.
        /// </summary>
        public QueryEfficientlyPayload(Hashes hashes, int thresholdVotes, IDictionary<string, string> yesMetaFieldsFilter, IDictionary<string, string> noMetaFieldsFilter, QueryPathReconstructionStrategyType queryPathReconstructionStrategyType)
        {
            Hashes = hashes;
            ThresholdVotes = thresholdVotes;
            YesMetaFieldsFilter = yesMetaFieldsFilter;
            NoMetaFieldsFilter = noMetaFieldsFilter;
            QueryPathReconstructionStrategyType = queryPathReconstructionStrategyType;
        }

        [ProtoMember(1)]
        public Hashes Hashes { get; }

        [ProtoMember(2)]
        public int ThresholdVotes { get; }

        /// <summary>
        /// Tags 3 and 4 hold the filters here, while BatchedQueryPayload puts them at 4 and 6, so
        /// the two payloads are not interchangeable on the wire.
        /// </summary>
        [ProtoMember(3)]
        public IDictionary<string, string> YesMetaFieldsFilter { get; }

        [ProtoMember(4)]
        public IDictionary<string, string> NoMetaFieldsFilter { get; }

        [ProtoMember(5)]
        public QueryPathReconstructionStrategyType QueryPathReconstructionStrategyType { get; }
    }
}
