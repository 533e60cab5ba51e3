/*
 * Selects the whole payload object as the only item to sign, whatever its type.
 */
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Protocol.Security
{
    internal class FullRequestPayloadDataSelector : IRequestPayloadDataSelector
    {
        public IEnumerable<object> SelectData(object payload)
        {
            return new[] { payload };
        }
    }
}
