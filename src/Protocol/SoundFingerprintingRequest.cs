/*
 * Generic request envelope carrying operation code, typed payload, UTC request time and an
 * optional signature as protobuf fields one to four. RequestPacker writes it whole, and
 * SigningRequestPacker rebuilds it with a Signature filled in.
 */
using ProtoBuf;
using SoundFingerprinting.Alsavio.Protocol.Security;
using System;

namespace SoundFingerprinting.Alsavio.Protocol
{
    [ProtoContract(SkipConstructor = true)]
    public sealed class SoundFingerprintingRequest<T>
    {
        public SoundFingerprintingRequest(T payload, OperationCode operation, DateTime requestTimeUtc, Signature signature = null)
        {
            Payload = payload;
            Operation = operation;
            RequestTimeUtc = requestTimeUtc;
            Signature = signature;
        }

        [ProtoMember(1)]
        public OperationCode Operation { get; }

        [ProtoMember(2)]
        public T Payload { get; }

        [ProtoMember(3)]
        public DateTime RequestTimeUtc { get; }

        [ProtoMember(4)]
        public Signature Signature { get; }
    }
}
