/*
 * Holds a client id, upper-cased invariantly, and an API key string. ArePresent is false when
 * either is null, empty or whitespace.
 */
using System;

namespace SoundFingerprinting.Alsavio.Protocol.Security
{
    public sealed class Credentials
    {
        public Credentials(string clientId, string apiKey)
        {
            ClientId = clientId?.ToUpperInvariant();
            ApiKey = apiKey;
        }

        /// <summary>
        /// A byte key is stored as Base64 text, and an empty array gives an empty key, so
        /// ArePresent is false.
        /// </summary>
        public Credentials(string clientId, byte[] apiKey)
            : this(clientId, apiKey.Length > 0 ? Convert.ToBase64String(apiKey) : string.Empty)
        {
        }

        public string ClientId { get; }

        public string ApiKey { get; }

        public bool ArePresent => !(string.IsNullOrWhiteSpace(ClientId) || string.IsNullOrWhiteSpace(ApiKey));
    }
}
