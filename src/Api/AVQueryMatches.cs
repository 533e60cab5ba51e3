namespace SoundFingerprinting.Alsavio.Api
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;

    using ProtoBuf;

    /// <summary>
    /// A/V query matches.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public class AVQueryMatches
    {
        /// <summary>
        /// A/V query matches.
        /// </summary>
        /// <param name="results">A/V results.</param>
        /// <param name="totalCount">Total amount of results.</param>
        /// <param name="facets">Facets.</param>
        public AVQueryMatches(IEnumerable<AVQueryMatch> results, int totalCount, IEnumerable<Facet> facets, Cursor cursor)
        {
            // Protobuf deserialization skips this constructor, so nothing placed here runs for
            // deserialized instances. TotalCount is stored as given and need not equal the number
            // of Results; Count enumerates Results on every access.
            Results = results;
            TotalCount = totalCount;
            Cursor = cursor;
            Facets = facets;
        }

        /// <summary>
        /// A/V query match results.
        /// </summary>
        [ProtoMember(1)]
        [Required]
        public IEnumerable<AVQueryMatch> Results { get; }

        /// <summary>
        /// Number of results.
        /// </summary>
        [ProtoMember(2)]
        [Required]
        public int TotalCount { get; }

        /// <summary>
        /// Result cursor.
        /// </summary>
        [ProtoMember(3)]
        [Required]
        public Cursor Cursor { get; }

        /// <summary>
        /// Facets matching results based on <see cref="FacetQuery"/>.
        /// </summary>
        [ProtoMember(4)]
        public IEnumerable<Facet> Facets { get; }

        /// <summary>
        /// Gets results count.
        /// </summary>
        [Required]
        public int Count => Results.Count();

        /// <summary>
        /// Empty query matches.
        /// </summary>
        public static AVQueryMatches Empty => new(Enumerable.Empty<AVQueryMatch>(), 0, Enumerable.Empty<Facet>(), new Cursor(string.Empty));
    }
}
