/*
 * Carries hashed fingerprints together with a reference to the track they belong to, as two
 * protobuf fields.
 */
using ProtoBuf;
using SoundFingerprinting.Data;
using SoundFingerprinting.DAO;
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public sealed class InsertHashDatasPayload
    {
        public InsertHashDatasPayload(IEnumerable<HashedFingerprint> hashedFingerprints, IModelReference trackReference)
        {
            HashedFingerprints = hashedFingerprints;
            TrackReference = trackReference;
        }

        /// <summary>
        /// TrackReference is tag 1 although it is the constructor's second argument; wire tags, not
        /// parameter order, set the layout.
        /// </summary>
        [ProtoMember(1)]
        public IModelReference TrackReference { get; }

        [ProtoMember(2)]
        public IEnumerable<HashedFingerprint> HashedFingerprints { get; }
    }
}
