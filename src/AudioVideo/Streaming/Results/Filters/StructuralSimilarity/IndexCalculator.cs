/*
 * Returns the mean pixel value scaled to 0..1, so an all-255 image gives 1.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters.StructuralSimilarity;

using System.Linq;

internal class IndexCalculator : IIndexCalculator
{
    public double CalculateIndex(byte[][] image)
    {
        var cols = image[0].Length;
        var rows = image.Length;
        return image.Sum(row => row.Sum(x => (double)x)) / (cols * rows) / 255;
    }
}
