/*
 * Generic reply envelope with a reply code at field 1, a typed payload at field 2 and an optional
 * error message at field 3, which defaults to null.
 */
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Protocol
{
    [ProtoContract(SkipConstructor = true)]
    public sealed class SoundFingerprintingReply<T>
    {
        public SoundFingerprintingReply(T payload, ReplyCode reply, string errorMessage = null)
        {
            Payload = payload;
            Reply = reply;
            ErrorMessage = errorMessage;
        }

        [ProtoMember(1)]
        public ReplyCode Reply { get; }

        [ProtoMember(2)]
        public T Payload { get; }

        [ProtoMember(3)]
        public string ErrorMessage { get; }
    }
}
