/*
 * Selects a sequence of objects from a typed SoundFingerprintingRequest.
 */
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Protocol.Security
{
    internal interface IRequestDataSelector
    {
        IEnumerable<object> Select<T>(SoundFingerprintingRequest<T> request);
    }
}
