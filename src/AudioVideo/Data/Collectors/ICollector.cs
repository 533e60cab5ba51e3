/*
 * Declares a contract exposing a read-only track index and a parameterless Clear method.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Data.Collectors
{
    public interface ICollector
    {
        int TrackIndex { get; }

        void Clear();
    }
}
