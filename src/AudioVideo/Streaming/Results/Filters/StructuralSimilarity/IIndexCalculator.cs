/*
 * Computes a single double index from an image given as jagged byte arrays.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters.StructuralSimilarity;

public interface IIndexCalculator
{
    double CalculateIndex(byte[][] image);
}
