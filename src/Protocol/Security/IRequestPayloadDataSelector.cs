/*
 * Selects a sequence of objects from an untyped request payload.
 */
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Protocol.Security
{
    internal interface IRequestPayloadDataSelector
    {
        IEnumerable<object> SelectData(object payload);
    }
}
