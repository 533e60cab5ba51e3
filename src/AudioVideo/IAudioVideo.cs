/*
 * Pairs an audio value and a video value of one type.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo
{
    public interface IAudioVideo<T>
    {
        T Audio { get; }
        T Video { get; }
    }
}
