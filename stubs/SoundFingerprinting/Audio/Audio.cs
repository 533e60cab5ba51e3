// Stands in for the SoundFingerprinting core library: audio samples, read configuration and tags (SoundFingerprinting.Audio).
namespace SoundFingerprinting.Audio
{
    public class AudioSamples
    {
        public AudioSamples(float[] samples, string origin, int sampleRate)
        {
            this.Samples = samples;
            this.Origin = origin;
            this.SampleRate = sampleRate;
        }

        public float[] Samples { get; }

        public string Origin { get; }

        public int SampleRate { get; }

        public double Duration => (double)this.Samples.Length / this.SampleRate;
    }

    public class AudioTrackReadConfiguration
    {
        public int SampleRate { get; set; } = 5512;
    }

    public class TagInfo
    {
        public string Album { get; set; }

        public string Artist { get; set; }

        public string Title { get; set; }

        public string AlbumArtist { get; set; }

        public string Genre { get; set; }

        public string Composer { get; set; }

        public string ISRC { get; set; }
    }

    public interface ITagService
    {
        TagInfo GetTagInfo(string pathToAudioFile);
    }
}
