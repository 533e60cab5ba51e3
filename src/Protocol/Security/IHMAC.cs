/*
 * Contract for a keyed digest over a sequence of objects, used when signing requests.
 */
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Protocol.Security
{
    internal interface IHMAC
    {
        byte[] ComputeHash(byte[] key, IEnumerable<object> data);
    }
}
