/*
 * Immutable weighted edge between two non-negative vertex indices, compared and hashed by its
 * endpoints only. The constructor rejects negative vertices and NaN weights, but infinite weights
 * pass.
 */
using System;

namespace SoundFingerprinting.Alsavio.Duplicates.Graphs
{
    internal class DirectedEdge : IEquatable<DirectedEdge>
    {
        public DirectedEdge(int from, int to, double weight)
        {
            if (from < 0)
            {
                throw new ArgumentException("Vertex names must be nonnegative integers", nameof(from));
            }

            if (to < 0)
            {
                throw new ArgumentException("Vertex names must be nonnegative integers", nameof(to));
            }

            // A NaN weight would spread through distance sums in longest-path relaxation, since
            // every comparison with NaN is false.
            if (double.IsNaN(weight))
            {
                throw new ArgumentException("Weight is NaN", nameof(weight));
            }

            From = from;
            To = to;
            Weight = weight;
        }

        public int From { get; }

        public int To { get; }

        public double Weight { get; }

        public override string ToString()
        {
            // For example, "3->7 1.500".
            return $"{From}->{To} {Weight:0.000}";
        }

        public bool Equals(DirectedEdge other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Weight is ignored here, so two edges with the same endpoints are equal whatever
            // their weights.
            return From == other.From && To == other.To;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((DirectedEdge)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines only From and To, which matches Equals; unchecked lets the
                // multiplication wrap instead of throwing.
                int hash = 17;
                hash = hash * 23 + From.GetHashCode();
                hash = hash * 23 + To.GetHashCode();
                return hash;
            }
        }
    }
}
