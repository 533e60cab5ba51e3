/*
 * Plain holder for the video parameters that a filter graph's buffer source needs: frame size,
 * time base, pixel format and sample aspect ratio. ToString prints both rationals as num/den.
 */
using FFmpeg.AutoGen.Abstractions;

namespace SoundFingerprinting.Alsavio.FFmpeg.Video
{
    internal class VideoFormat
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public AVRational TimeBase { get; set; }
        public AVPixelFormat PixelFormat { get; set; }
        public AVRational SampleAspectRatio { get; set; }

        public override string ToString() => GetType().Name + "[" +
                                            $"{nameof(Width)}: {Width}, " +
                                            $"{nameof(Height)}: {Height}, " +
                                            $"{nameof(TimeBase)}: {TimeBase.num}/{TimeBase.den}, " +
                                            $"{nameof(PixelFormat)}: {PixelFormat}, " +
                                            $"{nameof(SampleAspectRatio)}: {SampleAspectRatio.num}/{SampleAspectRatio.den}]";
    }
}
