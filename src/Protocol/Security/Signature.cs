/*
 * Pairs a client id with the digest computed over a request's selected data, sent as field 4 of
 * the request.
 */
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Protocol.Security
{
    [ProtoContract(SkipConstructor = true)]
    public sealed class Signature
    {
        public Signature(string clientId, byte[] digest)
        {
            ClientId = clientId;
            Digest = digest;
        }

        [ProtoMember(1)]
        public string ClientId { get; }

        [ProtoMember(2)]
        public byte[] Digest { get; }
    }
}
