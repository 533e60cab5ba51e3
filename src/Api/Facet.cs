using System.Collections.Generic;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api
{
    /// <summary>
    /// Aggregation descriptor for custom attributes.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public class Facet
    {
        /// <summary>
        /// Facet constructor.
        /// </summary>
        /// <param name="name">Name of the facet.</param>
        /// <param name="values">Facet values.</param>
        /// <param name="totalCount">Total count.</param>
        public Facet(string name, IEnumerable<FacetValue> values, int totalCount)
        {
            Name = name;
            Values = values;
            TotalCount = totalCount;
        }

        /// <summary>
        /// Gets attribute name.
        /// </summary>
        [ProtoMember(1)]
        public string Name { get; }

        /// <summary>
        /// Gets facet values.
        /// </summary>
        [ProtoMember(2)]
        public IEnumerable<FacetValue> Values { get; }

        /// <summary>
        /// Gets total count.
        /// </summary>
        [ProtoMember(3)]
        public int TotalCount { get; }
    }
}
