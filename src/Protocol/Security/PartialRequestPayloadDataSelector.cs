/*
 * Picks which part of a payload is signed: the track id for insert payloads, the whole payload for
 * query-match inserts, and nothing for any other type.
 */
using SoundFingerprinting.Alsavio.Payloads;
using System.Collections.Generic;
using System.Linq;

namespace SoundFingerprinting.Alsavio.Protocol.Security
{
    internal class PartialRequestPayloadDataSelector : IRequestPayloadDataSelector
    {
        public IEnumerable<object> SelectData(object payload)
        {
            switch (payload)
            {
                case InsertPayload insertPayload:

                    return new[] { insertPayload.Track.Id };

                case InsertQueryMatchesPayload queryMatchesPayload:

                    return new[] { queryMatchesPayload };

                // For other payloads the signature covers only the operation code and request time
                // that RequestDataSelector adds.
                default:

                    return Enumerable.Empty<object>();
            }
        }
    }
}
