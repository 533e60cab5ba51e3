using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace SoundFingerprinting.Alsavio.Api
{
    /// <summary>
    /// Class representing a collection of <see cref="TrackInfo"/>.
    /// </summary>
    public class TrackInfos
    {
        /// <summary>
        /// Track infos class constructor.
        /// </summary>
        /// <param name="results">Query results.</param>
        /// <param name="totalCount">Total count.</param>
        /// <param name="facets">Facets.</param>
        /// <param name="cursor">Cursor.</param>
        public TrackInfos(
            IEnumerable<TrackInfo> results,
            int totalCount,
            IEnumerable<Facet> facets,
            Cursor cursor)
        {
            Results = results;
            TotalCount = totalCount;
            Facets = facets;
            Cursor = cursor;
        }
            
        /// <summary>
        /// Gets query results.
        /// </summary>
        [Required]
        public IEnumerable<TrackInfo> Results { get; }

        /// <summary>
        /// Gets total count.
        /// </summary>
        [Required]
        public int TotalCount { get; }

        /// <summary>
        /// Gets query attribute facets.
        /// </summary>
        [Required]
        public IEnumerable<Facet> Facets { get; }

        /// <summary>
        /// Gets values to navigate to the next tracks.
        /// </summary>
        [Required]
        public Cursor Cursor { get; }

        /// <summary>
        /// Gets query count.
        /// </summary>
        [Required]
        public int Count => Results.Count();
    }
}
