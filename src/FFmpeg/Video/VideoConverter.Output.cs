/*
 * Allocates output frames for the video converter with the configured width, height and pixel
 * format.
 */
namespace SoundFingerprinting.Alsavio.FFmpeg.Video
{
    using global::FFmpeg.AutoGen.Abstractions;

    using SoundFingerprinting.Alsavio.FFmpeg.Common;

    internal unsafe partial class VideoConverter
    {
        private void InitOutputFrame(AVFrame** frame)
        {
            *frame = ffmpeg.av_frame_alloc();
            (*frame)->width = output.Width;
            (*frame)->height = output.Height;
            (*frame)->format = (int)output.PixelFormat;
            // The buffer is allocated only after size and format are set, because
            // av_frame_get_buffer sizes it from them.
            ffmpeg.av_frame_get_buffer(*frame, ALIGNMENT).ThrowExceptionIfError();
        }
    }
}
