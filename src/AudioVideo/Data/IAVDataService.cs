namespace SoundFingerprinting.Alsavio.AudioVideo.Data
{
    using SoundFingerprinting.Media;

    /// <summary>
    ///  Reads audio and video tracks from files and real-time sources.
    /// </summary>
    public interface IAVDataService : IMediaService
    {
    }
}
