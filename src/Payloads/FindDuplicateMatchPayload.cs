/*
 * Carries a stream id, a start time, an optional length, a delta and a match group id as five
 * protobuf fields, filled without running the constructor.
 */
using ProtoBuf;
using System;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class FindDuplicateMatchPayload
    {
        public FindDuplicateMatchPayload(string streamId, DateTime startsAt, double? length, double delta, string matchGroupId)
        {
            StreamId = streamId;
            StartsAt = startsAt;
            Length = length;
            Delta = delta;
            MatchGroupId = matchGroupId;
        }

        [ProtoMember(1)]
        public string StreamId { get; }

        [ProtoMember(2)]
        public DateTime StartsAt { get; }

        /// <summary>
        /// When Length is null, field 3 is not written, and a reader gets null back rather than
        /// zero.
        /// </summary>
        [ProtoMember(3)]
        public double? Length { get; }

        [ProtoMember(4)]
        public double Delta { get; }

        [ProtoMember(5)]
        public string MatchGroupId { get; }
    }
}
