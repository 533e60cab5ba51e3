/*
 * Carries a track's metadata and its hashes as one protobuf message, with the track as field 1 and
 * the hashes as field 2.
 */
using ProtoBuf;
using SoundFingerprinting.Data;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]   
    public sealed class InsertPayload
    {
        public InsertPayload(TrackInfo trackInfo, Hashes hashes)
        {
            Track = trackInfo;
            Hashes = hashes;
        }

        [ProtoMember(1)]
        public TrackInfo Track { get; }

        [ProtoMember(2)]
        public Hashes Hashes { get; }
    }
}
