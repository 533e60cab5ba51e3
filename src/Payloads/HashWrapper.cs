/*
 * Wraps one int array as a message, so a sequence of hashes goes out as repeated messages rather
 * than as a nested array.
 */
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Payloads
{
    [ProtoContract(SkipConstructor = true)]
    public sealed class HashWrapper
    {
        public HashWrapper(int[] hash)
        {
            Hash = hash;
        }

        [ProtoMember(1)]
        public int[] Hash { get; }
    }
}
