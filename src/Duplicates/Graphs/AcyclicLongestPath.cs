/*
 * Computes highest-total-weight paths from one source vertex in an edge-weighted DAG. It relaxes
 * each vertex's outgoing edges in topological order, so every edge is relaxed once and a vertex's
 * distance is final before its own edges are used. The constructor does all the work and fills two
 * arrays. After that the object only answers reachability, distance and path queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    internal class AcyclicLongestPath
    {
        /// <summary>
        /// Best total weight found from the source for each vertex; negative infinity means the
        /// vertex was never reached.
        /// </summary>
        private readonly double[] distanceTo;
        /// <summary>
        /// The last edge on the best path into each vertex; it stays null for the source and for
        /// unreached vertices.
        /// </summary>
        private readonly DirectedEdge[] edgeTo;

        public AcyclicLongestPath(EdgeWeightedDigraph dag, int source, ILoggerFactory loggerFactory)
        {
            if (dag == null)
            {
                throw new ArgumentNullException(nameof(dag));
            }

            // Every vertex starts unreached and only the source starts at 0, so every recorded
            // path begins at the source.
            distanceTo = Enumerable.Repeat(double.NegativeInfinity, dag.VertexCount).ToArray();
            distanceTo[source] = 0;
            edgeTo = new DirectedEdge[dag.VertexCount];

            ValidateVertex(source);

            var topological = new Topological(dag, loggerFactory);

            // The message shows that a missing order means the graph has a cycle, which
            // longest-path relaxation cannot handle.
            if (!topological.HasOrder)
            {
                throw new ArgumentException("Digraph is not acyclic.", nameof(dag));
            }

            foreach (int v in topological.Order)
            {
                foreach (var edge in dag.GetEdgesFrom(v))
                {
                    Relax(edge);
                }
            }
        }

        public bool HasPathTo(int vertex)
        {
            ValidateVertex(vertex);
            return distanceTo[vertex] > double.NegativeInfinity;
        }

        public IEnumerable<DirectedEdge> GetPathTo(int vertex)
        {
            ValidateVertex(vertex);
            // An unreachable vertex gives null rather than an empty sequence, while the source
            // itself gives an empty stack.
            if (!HasPathTo(vertex))
            {
                return null;
            }

            var path = new Stack<DirectedEdge>();
            var edge = edgeTo[vertex];

            // Walks the last edges back to the source; pushing onto a stack makes enumeration
            // yield the edges from the source outward.
            while (edge != null)
            {
                path.Push(edge);
                edge = edgeTo[edge.From];
            }

            return path;
        }

        public double GetDistanceTo(int vertex)
        {
            ValidateVertex(vertex);
            return distanceTo[vertex];
        }

        private void ValidateVertex(int vertex)
        {
            int verticesCount = distanceTo.Length;
            if (vertex < 0 || vertex >= verticesCount)
            {
                throw new ArgumentException($"Vertex {vertex} is not between 0 and {verticesCount - 1}", nameof(vertex));
            }
        }

        private void Relax(DirectedEdge edge)
        {
            double pathDistance = distanceTo[edge.From] + edge.Weight;
            // An unreached tail stays at negative infinity after adding a finite weight, so this
            // check skips it. On a tie, the edge relaxed first is kept.
            if (distanceTo[edge.To] >= pathDistance)
            {
                return;
            }

            distanceTo[edge.To] = pathDistance;
            edgeTo[edge.To] = edge;
        }
    }
}
