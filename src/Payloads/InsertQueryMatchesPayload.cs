/*
 * Carries query matches plus a string metadata map. PartialRequestPayloadDataSelector signs this
 * whole payload, so every field here goes into the request digest.
 */
using ProtoBuf;
using SoundFingerprinting.Alsavio.Api;
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public sealed class InsertQueryMatchesPayload
    {
        public InsertQueryMatchesPayload(IEnumerable<AVQueryMatch> queryMatches, IDictionary<string, string> meta)
        {
            QueryMatches = queryMatches;
            Meta = meta;
        }

        [ProtoMember(1)]
        public IEnumerable<AVQueryMatch> QueryMatches { get; }

        [ProtoMember(2)]
        public IDictionary<string, string> Meta { get; }
    }
}
