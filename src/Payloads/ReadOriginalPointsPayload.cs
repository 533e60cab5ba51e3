/*
 * Protobuf message naming a track, a media type and the sequence numbers whose original points are
 * wanted, serialised as fields 1, 2 and 3.
 */
using ProtoBuf;
using SoundFingerprinting.Data;
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Payloads
{
    /// <summary>
    /// SkipConstructor makes protobuf-net create instances without calling the constructor when
    /// deserialising.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public sealed class ReadOriginalPointsPayload
    {
        public ReadOriginalPointsPayload(string trackId, MediaType mediaType, IEnumerable<uint> sequenceNumbers)
        {
            TrackId = trackId;
            MediaType = mediaType;
            SequenceNumbers = sequenceNumbers;
        }

        [ProtoMember(1)]
        public string TrackId { get; }

        [ProtoMember(2)]
        public MediaType MediaType { get; }

        [ProtoMember(3)]
        public IEnumerable<uint> SequenceNumbers { get; }
    }
}
