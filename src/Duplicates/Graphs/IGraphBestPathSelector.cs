/*
 * Picks the best coverage path through the elements, as a list.
 */
namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    using System.Collections.Generic;

    public interface IGraphBestPathSelector<T>
    {
        List<T> GetBestCoveragePath(IEnumerable<T> elements);
    }
}
