/*
 * Builds the list of values a signature covers: the operation code and the request time, followed
 * by what the payload selector picks. The parameterless constructor uses the partial selector.
 */
using System.Collections.Generic;
using System.Linq;

namespace SoundFingerprinting.Alsavio.Protocol.Security
{
    internal class RequestDataSelector : IRequestDataSelector
    {
        private readonly IRequestPayloadDataSelector payloadDataSelector;

        public RequestDataSelector(IRequestPayloadDataSelector payloadDataSelector)
        {
            this.payloadDataSelector = payloadDataSelector;
        }

        public RequestDataSelector()
            : this(new PartialRequestPayloadDataSelector())
        {
        }

        public IEnumerable<object> Select<T>(SoundFingerprintingRequest<T> request)
        {
            var requestData = new object[] { request.Operation, request.RequestTimeUtc };

            var payloadData = payloadDataSelector.SelectData(request.Payload);

            // Order matters, because HMAC serializes the items in this sequence into the hash
            // input; ToList fixes the sequence once.
            return requestData.Concat(payloadData).ToList();
        }
    }
}
