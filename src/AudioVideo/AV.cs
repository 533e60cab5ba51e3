/*
 * Pairs an audio value and a video value of one type, both set once at construction.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo
{
    public class AV<T> : IAudioVideo<T>
    {
        public AV(T audio, T video)
        {
            this.Audio = audio;
            this.Video = video;
        }
        
        public T Audio { get; }
        public T Video { get; }
    }
}
