/*
 * Directed graph on vertices 0..VertexCount-1, stored as one list of outgoing edges per vertex.
 * Each add and remove also updates the in-degree and edge counters. Parallel edges are allowed.
 * Every method that takes a vertex range-checks it and throws ArgumentException outside the range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    internal class EdgeWeightedDigraph
    {
        /// <summary>
        /// Outgoing edges kept in insertion order, which is the order relaxation visits them.
        /// </summary>
        private readonly List<DirectedEdge>[] adjacencyLists;
        private readonly int[] inDegrees;

        public EdgeWeightedDigraph(int vertexCount)
        {
            if (vertexCount < 0)
            {
                throw new ArgumentException("Number of vertices must be nonnegative", nameof(vertexCount));
            }

            VertexCount = vertexCount;
            EdgeCount = 0;
            inDegrees = new int[vertexCount];
            adjacencyLists = Enumerable.Range(0, vertexCount).Select(_ => new List<DirectedEdge>()).ToArray();
        }

        public int VertexCount { get; }

        public int EdgeCount { get; private set; }

        /// <summary>
        /// Copied into a new list, so the result is a snapshot that later changes do not affect.
        /// </summary>
        public IEnumerable<DirectedEdge> Edges => adjacencyLists.SelectMany(a => a).ToList();

        public void AddEdge(DirectedEdge edge)
        {
            if (edge == null)
            {
                throw new ArgumentNullException(nameof(edge));
            }

            ValidateVertex(edge.From);
            ValidateVertex(edge.To);

            adjacencyLists[edge.From].Add(edge);
            inDegrees[edge.To]++;
            EdgeCount++;
        }

        public void RemoveEdge(DirectedEdge edge)
        {
            ValidateVertex(edge.From);
            ValidateVertex(edge.To);

            // List.Remove uses DirectedEdge equality, which ignores weight, so this removes the
            // first edge with the same endpoints, possibly a different parallel edge.
            adjacencyLists[edge.From].Remove(edge);
            inDegrees[edge.To]--;
            EdgeCount--;
        }

        public void AddEdge(int from, int to, double weight)
        {
            AddEdge(new DirectedEdge(from, to, weight));
        }

        public IEnumerable<DirectedEdge> GetEdgesFrom(int vertex)
        {
            ValidateVertex(vertex);
            // Returns a read-only view over the live list, not a copy. Later adds and removes show
            // through it, and changing this vertex's list while enumerating the view throws.
            return adjacencyLists[vertex].AsReadOnly();
        }

        public int GetInDegree(int vertex)
        {
            ValidateVertex(vertex);
            return inDegrees[vertex];
        }

        public int GetOutDegree(int vertex)
        {
            ValidateVertex(vertex);
            return adjacencyLists[vertex].Count;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            // The first line holds the vertex and edge counts, followed by one line per vertex
            // such as "0: 0->3 2.000".
            builder.AppendLine($"{VertexCount} {EdgeCount}");
            for (int v = 0; v < VertexCount; v++)
            {
                builder.Append($"{v}: ");
                foreach (DirectedEdge edge in adjacencyLists[v])
                {
                    builder.Append($"{edge} ");
                }

                builder.AppendLine();
            }

            return builder.ToString();
        }

        private void ValidateVertex(int vertex)
        {
            if (vertex < 0 || vertex >= VertexCount)
            {
                throw new ArgumentException($"Vertex {vertex} is not between 0 and {VertexCount - 1}", nameof(vertex));
            }
        }
    }
}
