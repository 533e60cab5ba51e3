// Stands in for the SoundFingerprinting core library: the media reading contract (SoundFingerprinting.Media).
namespace SoundFingerprinting.Media
{
    using System.Collections.Generic;
    using System.Threading;

    using SoundFingerprinting.Content;
    using SoundFingerprinting.Data;

    public interface IMediaService
    {
        AVTrack ReadTrack(string file, MediaType mediaType, double seconds, AVTrackReadConfiguration configuration);

        IAsyncEnumerable<AVTrack> ReadTrackFromRealtimeSource(string source, MediaType mediaType, double seconds, AVTrackReadConfiguration configuration, CancellationToken cancellationToken);
    }
}
