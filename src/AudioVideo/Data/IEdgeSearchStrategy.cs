/*
 * Finds the segment of a file that is closest to an optimal length.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Data;

public interface IEdgeSearchStrategy
{
    MediaSegment FindMediaSegmentClosestToOptimalLength(string file, EdgeSearchConfig edgeSearchConfig);
}
