/*
 * Computes a topological order and a rank per vertex for an edge-weighted digraph using Kahn's
 * algorithm. It repeatedly takes vertices with no remaining incoming edges, records them in order,
 * and lowers the in-degree of their successors. If any vertex is never reached, the graph has a
 * cycle; the order is then cleared and GetRank returns null.
 */
namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    using System;
    using System.Linq;
    using System.Collections.Generic;

    using Microsoft.Extensions.Logging;

    internal sealed class Topological
    {
        private readonly ILogger<Topological> logger;

        private readonly Queue<int> order;

        private readonly int[] ranks;

        /// <summary>
        /// Initializes a new instance of the <see cref="Topological"/> class.
        /// </summary>
        /// <param name="digraph">The edge-weighted directed graph.</param>
        /// <param name="loggerFactory">Logger factory.</param>
        public Topological(EdgeWeightedDigraph digraph, ILoggerFactory loggerFactory)
        {
            this.logger = loggerFactory.CreateLogger<Topological>();
            if (digraph == null)
            {
                throw new ArgumentNullException(nameof(digraph));
            }

            // Working copy of in-degrees, lowered as edges are consumed, so the digraph itself is
            // not modified.
            int[] indegree = Enumerable.Range(0, digraph.VertexCount).Select(digraph.GetInDegree).ToArray();
            this.ranks = new int[digraph.VertexCount];
            this.order = new Queue<int>();
            var count = 0;
            Queue<int> queue = new Queue<int>();
            for (var v = 0; v < digraph.VertexCount; ++v)
            {
                if (indegree[v] == 0)
                {
                    queue.Enqueue(v);
                }
            }

            while (queue.Count > 0)
            {
                int v = queue.Dequeue();
                this.order.Enqueue(v);
                // Ranks follow dequeue order: the first vertex with no incoming edges gets rank 0.
                this.ranks[v] = count++;
                foreach (DirectedEdge e in digraph.GetEdgesFrom(v))
                {
                    indegree[e.To]--;
                    if (indegree[e.To] == 0)
                    {
                        queue.Enqueue(e.To);
                    }
                }
            }

            // Vertices on or after a cycle never reach in-degree 0, so fewer than VertexCount
            // vertices are ranked.
            if (count != digraph.VertexCount)
            {
                this.order = null!; // "input graph is not a DAG."
            }
        }

        /// <summary>
        /// Gets a topological order of edge-weighted DAG.
        /// </summary>
        public IEnumerable<int> Order => this.order?.ToList().AsReadOnly()!;

        /// <summary>
        /// Returns true if the edge-weighted directed graph is acyclic.
        /// </summary>
        public bool HasOrder => this.order != null;

        /// <summary>
        /// Out-of-range vertices throw even for a cyclic graph; in-range ones return null when
        /// there is no order.
        /// </summary>
        public int? GetRank(int vertex)
        {
            this.ValidateVertex(vertex);

            return this.HasOrder ? this.ranks[vertex] : (int?)null;
        }

        private void ValidateVertex(int vertex)
        {
            // ranks has one slot per vertex, so its length gives the valid range 0 to VertexCount
            // - 1.
            var v = this.ranks.Length;
            if (vertex < 0 || vertex >= v)
            {
                throw new ArgumentException(string.Format("Vertex {0} is not between 0 and {1}", vertex, v - 1), nameof(vertex));
            }
        }
    }
}
