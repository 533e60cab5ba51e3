/*
 * Queries streaming files for a station and stops gracefully as an asynchronous task.
 */
using System.Threading.Tasks;
using SoundFingerprinting.Content;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Station
{
    internal interface IAVStationQueryService
    {
        void Query(StreamingFile streamingFile);

        Task GracefullyStop();
    }
}
