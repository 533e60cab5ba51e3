/*
 * Carries a stream id, a start time, a float length and a media type as four protobuf fields,
 * filled without running the constructor.
 */
using ProtoBuf;
using SoundFingerprinting.Data;
using System;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public class GetHashesFromStreamPayload
    {
        public GetHashesFromStreamPayload(string streamId, DateTime startsAt, float length, MediaType mediaType)
        {
            StreamId = streamId;
            StartsAt = startsAt;
            Length = length;
            MediaType = mediaType;
        }

        [ProtoMember(1)]
        public string StreamId { get; }

        [ProtoMember(2)]
        public DateTime StartsAt { get; }

        [ProtoMember(3)]
        public float Length { get; }

        [ProtoMember(4)]
        public MediaType MediaType { get; }
    }
}
