/*
 * Builds a frame comparator from a structural similarity filter configuration.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters.StructuralSimilarity;

using Configuration.Frames;

public interface IFrameComparatorFactory
{
    IFrameComparator Create(StructuralSimilarityFilterConfiguration config);
}
