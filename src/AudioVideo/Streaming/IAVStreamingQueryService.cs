/*
 * Queries a file of a stream given its id, capture time and media type; StopService stops the
 * service asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming
{
    public interface IAVStreamingQueryService
    {
        void Query(string path, string streamId, DateTime captureTime, SoundFingerprinting.Data.MediaType mediaType);

        Task StopService();
    }
}
