/*
 * Signs each request and passes it to another packer; the second constructor chains it in front of
 * a RequestPacker. Sign gathers the operation, time and chosen payload parts, computes an HMAC
 * with the decoded API key, and builds a new request that carries a Signature of client id and
 * digest. The incoming request is not modified.
 */
using System;
using System.IO;

namespace SoundFingerprinting.Alsavio.Protocol.Security
{
    internal class SigningRequestPacker : IRequestPacker
    {
        private readonly Credentials credentials;
        private readonly IHMAC hmac;
        private readonly byte[] keyBytes;
        private readonly IRequestDataSelector requestDataSelector;
        private readonly IRequestPacker nextPacker;

        public SigningRequestPacker(Credentials credentials, IRequestDataSelector requestDataSelector, IHMAC hmac, IRequestPacker nextPacker)
        {
            // Credentials are checked once here, so every PackRequest can rely on a usable key.
            if (credentials == null || !credentials.ArePresent)
            {
                throw new ArgumentException("Cannot sign messages without credentials", nameof(credentials));
            }

            this.credentials = credentials;
            // The API key is decoded from Base64 once; text that is not valid Base64 throws
            // FormatException at construction.
            keyBytes = Convert.FromBase64String(credentials.ApiKey);

            this.requestDataSelector = requestDataSelector;
            this.hmac = hmac;
            this.nextPacker = nextPacker;
        }

        public SigningRequestPacker(Credentials credentials, CompressionMethod compressionMethod)
            : this(credentials, new RequestDataSelector(), new HMAC(), new RequestPacker(compressionMethod))
        {
        }

        /// <summary>
        /// Reports the wrapped packer's compression, since this packer adds none.
        /// </summary>
        public CompressionMethod CompressionMethod => nextPacker.CompressionMethod;

        public void PackRequest<T>(SoundFingerprintingRequest<T> request, Stream destinationStream)
        {
            var signedRequest = Sign(request);

            nextPacker.PackRequest(signedRequest, destinationStream);
        }

        private SoundFingerprintingRequest<T> Sign<T>(SoundFingerprintingRequest<T> unsigned)
        {
            var data = requestDataSelector.Select(unsigned);

            var digest = hmac.ComputeHash(keyBytes, data);

            var signature = new Signature(credentials.ClientId, digest);

            // The signed copy keeps the same payload, operation and time that went into the
            // digest, so the sent values match the signed ones.
            return new SoundFingerprintingRequest<T>(unsigned.Payload, unsigned.Operation, unsigned.RequestTimeUtc, signature);
        }
    }
}
