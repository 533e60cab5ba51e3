/*
 * Maps a presentation timestamp to a start time.
 */
namespace SoundFingerprinting.Alsavio.FFmpeg.Common
{
    internal interface IFrameTimestampTracker
    {
        float GetStartsAt(long pts);
    }
}
