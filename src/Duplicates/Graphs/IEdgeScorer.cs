/*
 * Scores a graph edge from a length.
 */
namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    public interface IEdgeScorer
    {
        double GetEdgeScore(double length);
    }
}
