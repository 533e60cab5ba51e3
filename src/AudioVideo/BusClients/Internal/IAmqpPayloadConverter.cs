namespace SoundFingerprinting.Alsavio.AudioVideo.BusClients.Internal
{
    /// <summary>
    ///  Converts messages to and from message bus payloads.
    /// </summary>
    public interface IAmqpPayloadConverter<in TIn, out TOut>
    {
        /// <summary>
        /// Content type of the bytes ConvertPayload produces and FromBytes reads back.
        /// </summary>
        string ContentType { get; }

        byte[] ConvertPayload(TIn message);

        TOut FromBytes(byte[] payload);
    }
}
