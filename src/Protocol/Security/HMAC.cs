/*
 * Computes HMAC-SHA512 over the protobuf serializations of the items, written back to back into
 * one buffer, and returns the 64-byte digest.
 */
using ProtoBuf;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace SoundFingerprinting.Alsavio.Protocol.Security
{
    internal class HMAC : IHMAC
    {
        public byte[] ComputeHash(byte[] key, IEnumerable<object> data)
        {
            using (var memoryStream = new MemoryStream())
            {
                foreach (var item in data)
                {
                    Serializer.Serialize(memoryStream, item);
                }

                using (var hmacSha512 = new HMACSHA512(key))
                {
                    // Serializing leaves the position at the end, so without this rewind the hash
                    // would cover no bytes.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    return hmacSha512.ComputeHash(memoryStream);
                }
            }
        }
    }
}
