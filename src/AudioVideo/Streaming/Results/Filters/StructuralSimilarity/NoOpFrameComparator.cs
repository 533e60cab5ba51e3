/*
 * Implements the frame comparator by ignoring both images and always returning an empty result
 * with no contours.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters.StructuralSimilarity
{
    using System.Linq;

    using SoundFingerprinting.Image;

    public class NoOpFrameComparator : IFrameComparator
    {
        public SSIM FindContours(byte[][] img1, byte[][] img2) => new SSIM(new byte[0][], new byte[0][], Enumerable.Empty<Contour>());
    }
}
