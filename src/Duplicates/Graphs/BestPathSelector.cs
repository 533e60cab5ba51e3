/*
 * Builds a DAG from the sorted elements and repeatedly extracts its longest source-to-end path.
 * Subclasses supply the ordering, the element weights, which pairs may join, and how the found
 * paths become the final list. Element i becomes an edge from vertex i to vertex i+n, and a stitch
 * edge joins element i's end vertex to a later element's start vertex. After each path is
 * recorded, its interior edges are removed and the search repeats until the end vertex is
 * unreachable.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    /// <summary>
    /// The elements of one path in order, plus the sum of all its edge weights, stitch weights
    /// included.
    /// </summary>
    public record BestPath<T>(List<T> Path, double Score);

    /// <summary>
    /// Selects the best path recursively over the graph of best fitting elements.
    /// </summary>
    /// <typeparam name="T">Type of the element</typeparam>
    public abstract class BestPathSelector<T> : IGraphBestPathSelector<T>
    {
        private readonly ILoggerFactory loggerFactory;

        protected BestPathSelector(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        /// <summary>
        /// Gets the best coverage path for a graph of a given query audio file.
        /// </summary>
        /// <param name="elements">Elements to get the best path for.</param>
        /// <returns>Best coverage path</returns>
        public List<T> GetBestCoveragePath(IEnumerable<T> elements)
        {
            var matches = SortElements(elements);

            if (!matches.Any())
            {
                return new List<T>();
            }

            // With n = 3 matches, vertices 0..2 start elements, 3..5 end them, 6 is the source and
            // 7 the end. Zero-weight edges let any element begin or finish a path.
            int verticesCount = 2 * matches.Length + 2;
            int sourceVertex = verticesCount - 2;
            int endVertex = verticesCount - 1;

            var dag = new EdgeWeightedDigraph(verticesCount);
            for (int i = 0; i < matches.Length; ++i)
            {
                int from = i;
                int to = i + matches.Length;

                T matchEntry = matches[i];
                double weight = GetWeight(matchEntry);
                dag.AddEdge(sourceVertex, from, 0);
                dag.AddEdge(from, to, weight);
                dag.AddEdge(to, endVertex, 0);

                // Stitches only run from a lower to a higher sorted index, which keeps the graph
                // acyclic as AcyclicLongestPath requires. This means the order from SortElements
                // decides which pairs can ever join.
                for (int j = i + 1; j < matches.Length; ++j)
                {
                    if (TryStitch(matchEntry, matches[j], out double stitchWeight))
                    {
                        dag.AddEdge(to, j, stitchWeight);
                    }
                }
            }

            var longestPaths = FindLongestPaths(matches, dag, sourceVertex, endVertex).ToList();
            return PostProcessLongestPaths(longestPaths);
        }

        protected abstract double GetWeight(T match);

        protected abstract bool TryStitch(T left, T right, out double stitchWeight);

        protected abstract T[] SortElements(IEnumerable<T> elements);

        protected abstract List<T> PostProcessLongestPaths(List<BestPath<T>> longestPaths);

        private IEnumerable<BestPath<T>> FindLongestPaths(IReadOnlyList<T> matches, EdgeWeightedDigraph dag, int sourceVertex, int endVertex)
        {
            var result = new List<BestPath<T>>();

            while (true)
            {
                // Recomputed on each pass because the previous pass removed edges from the same
                // graph.
                var acyclicLongestPath = new AcyclicLongestPath(dag, sourceVertex, loggerFactory);
                List<DirectedEdge> edges = acyclicLongestPath.GetPathTo(endVertex)?.ToList() ?? new List<DirectedEdge>();

                if (!edges.Any())
                {
                    break;
                }

                // Only element edges start below n, since stitch edges start at n or above and
                // source edges start at 2n. Their From values therefore index the chosen elements.
                List<T> elements = edges
                    .Where(edge => edge.From >= 0 && edge.From < matches.Count)
                    .Select(edge => edge.From)
                    .ToList()
                    .Select(edge => matches[edge])
                    .ToList();

                result.Add(new BestPath<T>(elements, edges.Sum(a => a.Weight)));

                // Keeps only the first edge (from the source) and the last edge (to the end). The
                // shortest possible path has three edges, so each pass removes at least one
                // element edge and the loop ends. Removing edges never lengthens a longest path,
                // so scores come out non-increasing.
                for (int i = 1; i < edges.Count - 1; ++i)
                {
                    dag.RemoveEdge(edges[i]);
                }
            }

            return result;
        }
    }
}
