/*
 * Turns AVHashes into protobuf bytes for an AMQP payload and back again. Each payload starts with
 * a fixed 32-bit length prefix, so reading must use the same prefix style that writing does.
 */
using System.IO;
using Microsoft.IO;
using ProtoBuf;
using Core = SoundFingerprinting.Data;
using SoundFingerprinting.Alsavio.AudioVideo.BusClients.Internal;

namespace SoundFingerprinting.Alsavio.Converters
{
    public class AVHashesToAmqpPayloadConverter : IAmqpPayloadConverter<Core.AVHashes, Core.AVHashes>
    {
        /// <summary>
        /// A single static pool of recyclable memory streams is shared by every converter instance
        /// and every call.
        /// </summary>
        private static readonly RecyclableMemoryStreamManager MemoryStreamManager = new RecyclableMemoryStreamManager();

        public string ContentType => "application/octet-stream";

        public byte[] ConvertPayload(Core.AVHashes message)
        {
            using (var stream = MemoryStreamManager.GetStream())
            {
                Serializer.SerializeWithLengthPrefix(stream, message, PrefixStyle.Fixed32);
                // ToArray copies the bytes out before disposal hands the pooled stream back.
                return stream.ToArray();
            }
        }

        public Core.AVHashes FromBytes(byte[] payload)
        {
            using (var stream = new MemoryStream(payload))
            {
                return Serializer.DeserializeWithLengthPrefix<Core.AVHashes>(stream, PrefixStyle.Fixed32);
            }
        }
    }
}
