using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api
{
    /// <summary>
    /// Represents information about the query and track coverage, in seconds.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public class Coverage
    {
        /// <summary>
        /// Coverage class constructor.
        /// </summary>
        /// <param name="queryMatchStartsAt">Query match starts at value.</param>
        /// <param name="trackMatchStartsAt">Track match starts at value.</param>
        /// <param name="queryCoverageLength">Query coverage length.</param>
        /// <param name="trackCoverageLength">Track coverage length.</param>
        /// <param name="queryDiscreteCoverageLength">Query discrete coverage length.</param>
        /// <param name="trackDiscreteCoverageLength">Track discrete coverage length.</param>
        /// <param name="queryLength">Length of the query.</param>
        /// <param name="trackLength">Length of the track.</param>
        /// <param name="queryGaps">A collection of <see cref="Gap"/> for the query.</param>
        /// <param name="trackGaps">A collection of <see cref="Gap"/> for the track.</param>
        public Coverage(
            double queryMatchStartsAt,
            double trackMatchStartsAt,
            double queryCoverageLength,
            double trackCoverageLength,
            double queryDiscreteCoverageLength,
            double trackDiscreteCoverageLength,
            double queryLength,
            double trackLength,
            IEnumerable<Gap> queryGaps,
            IEnumerable<Gap> trackGaps)
        {
            QueryMatchStartsAt = queryMatchStartsAt;
            TrackMatchStartsAt = trackMatchStartsAt;
            QueryCoverageLength = queryCoverageLength;
            TrackCoverageLength = trackCoverageLength;
            QueryDiscreteCoverageLength = queryDiscreteCoverageLength;
            TrackDiscreteCoverageLength = trackDiscreteCoverageLength;
            QueryLength = queryLength;
            TrackLength = trackLength;
            QueryGaps = queryGaps;
            TrackGaps = trackGaps;
        }

        /// <summary>
        /// Gets absolute start of the match for the query.
        /// </summary>
        [Required]
        [ProtoMember(1)]
        public double QueryMatchStartsAt { get; }

        /// <summary>
        /// Gets absolute start of the match for the track.
        /// </summary>
        [Required]
        [ProtoMember(2)]
        public double TrackMatchStartsAt { get; }

        /// <summary>
        /// Gets query coverage in range [0, 1].
        /// </summary>
        public double QueryCoverage => Math.Min(1, QueryCoverageLength / QueryLength);

        /// <summary>
        /// Gets track coverage in range from [0, 1].
        /// </summary>
        public double TrackCoverage => Math.Min(1, TrackCoverageLength / TrackLength);

        /// <summary>
        /// Gets contiguous query coverage length (seconds).
        /// </summary>
        /// <example>Query length 10'' [corresponding to fingerprints f1 f5] => Coverage [c1 .. c5], Query Length 20'' [f1 f12 ] => coverage [c1 c2 c3] -> Contiguous coverage length 30''.</example>
        [Required]
        [ProtoMember(3)]
        public double QueryCoverageLength { get; }

        /// <summary>
        /// Gets track contiguous coverage [start == previous.stop], which includes avg coverage for 'weak matched' fingerprints.
        /// </summary>
        /// <example> Query length 10'' [corresponding to coverage c1..c5] => Coverage [ t1 .. T5 ], Query Length 20'' [c1 c2 c3] => coverage [t1  t2 t3]  -> Contigous coverage length 30''.</example>
        [Required]
        [ProtoMember(4)]
        public double TrackCoverageLength { get; }

        /// <summary>
        /// Gets query discrete coverage length (only exact matched hashes, in seconds).
        /// </summary>
        /// <example>Query length 10'' [f1 .. f5] => coverage [c1 .. c5], Query Length 20'' [f1 f12 ] => coverage [c1_exact_match c2_weak_match] => [query_discrete_coverage_length] = 10''.</example>
        [Required]
        [ProtoMember(5)]
        public double QueryDiscreteCoverageLength { get; }

        /// <summary>
        /// Gets track coverage discrete coverage length in seconds.
        /// </summary>
        /// <example>Query length 10'' [f1 .. f5] => coverage [c1 .. c5], Query Length 20'' [f1 f12 ] => coverage [c1_exact_match c2_weak_match] => [track_discrete_coverage_length] = 10''.</example>
        [Required]
        [ProtoMember(6)]
        public double TrackDiscreteCoverageLength { get; }

        /// <summary>
        /// Gets lengths of query in seconds.
        /// </summary>
        [Required]
        [ProtoMember(7)]
        public double QueryLength { get; }

        /// <summary>
        /// Gets lengths of track in seconds.
        /// </summary>
        [Required]
        [ProtoMember(8)]
        public double TrackLength { get; }

        /// <summary>
        /// Gets a collection of gaps in seconds for the query.
        /// </summary>
        [ProtoMember(9)]
        public IEnumerable<Gap> QueryGaps { get; }

        /// <summary>
        /// Gets a collection of gaps in seconds for the track.
        /// </summary>
        [ProtoMember(10)]
        public IEnumerable<Gap> TrackGaps { get; }
    }
}
