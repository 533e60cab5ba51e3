/*
 * Compares two images given as jagged byte arrays and gives an SSIM.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters.StructuralSimilarity;

using SoundFingerprinting.Image;

public interface IFrameComparator
{
    SSIM FindContours(byte[][] img1, byte[][] img2);
}
