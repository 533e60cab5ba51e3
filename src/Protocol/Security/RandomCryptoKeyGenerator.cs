/*
 * Produces random key bytes from the platform's cryptographic generator. GenerateKey returns raw
 * bytes of any length, while GenerateJsonKey returns only ASCII letters by rejection sampling
 * through Next.
 */
using System.Security.Cryptography;

namespace SoundFingerprinting.Alsavio.Protocol.Security
{
    public class RandomCryptoKeyGenerator : IKeyGenerator
    {
        public byte[] GenerateKey(int length)
        {
            var bytes = new byte[length];

            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
                return bytes;
            }
        }

        public byte[] GenerateJsonKey(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                var i = 0;
                while (i < length)
                {
                    byte b;
                    // Next gives 65 to 122; values 91 to 96 fall between 'Z' and 'a' and are drawn
                    // again, so each byte is A-Z or a-z.
                    while ((b = (byte)Next(rng, 65, 123)) > 90 && b < 97)
                    {
                    }

                    bytes[i] = b;
                    i += 1;
                }
            }

            return bytes;
        }

        /// <summary>
        /// Returns a uniform value in [minValue, maxValue). Bytes at or above limit are dropped to
        /// avoid modulo bias: for 65 and 123 the range is 58 and limit is 256 - 24 = 232, which is
        /// 4 × 58, so each result has exactly four source bytes.
        /// </summary>
        private static int Next(RandomNumberGenerator rng, int minValue, int maxValue)
        {
            var range = maxValue - minValue;
            var limit = 256 - (256 % range);
            var sample = new byte[1];
            do
            {
                rng.GetBytes(sample);
            }
            while (sample[0] >= limit);

            return minValue + (sample[0] % range);
        }
    }
}
