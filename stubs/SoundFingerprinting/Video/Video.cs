// Stands in for the SoundFingerprinting core library: video read configuration (SoundFingerprinting.Video).
namespace SoundFingerprinting.Video
{
    using SoundFingerprinting.Configuration.Frames;

    public class VideoTrackReadConfiguration
    {
        public int Width { get; set; } = 128;

        public int Height { get; set; } = 72;

        public int FrameRate { get; set; } = 30;

        public BlackFramesFilterConfiguration BlackFramesFilterConfiguration { get; set; } = new BlackFramesFilterConfiguration();

        public CroppingConfiguration CroppingConfiguration { get; set; } = new CroppingConfiguration();

        public string AdditionalFilters { get; set; } = string.Empty;
    }
}
