using System.ComponentModel.DataAnnotations;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api
{
    /// <summary>
    /// Query/Track coverage doesn't start at 0, but at <see cref="Start"/>.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public class Gap
    {
        /// <summary>
        /// Gap class constructor.
        /// </summary>
        /// <param name="start">Gap start in seconds.</param>
        /// <param name="end">Gap end in seconds.</param>
        /// <param name="isOnEdge">Whether gap is on the edge in seconds.</param>
        public Gap(double start, double end, bool isOnEdge)
        {
            Start = start;
            End = end;
            IsOnEdge = isOnEdge;
        }

        /// <summary>
        /// Gets gap start in seconds.
        /// </summary>
        [Required]
        [ProtoMember(1)]
        public double Start { get; }

        /// <summary>
        /// Gets gap end in seconds.
        /// </summary>
        [Required]
        [ProtoMember(2)]
        public double End { get; }

        /// <summary>
        /// Gets a value indicating whether the gap is on the edge.
        /// </summary>
        [Required]
        [ProtoMember(3)]
        public bool IsOnEdge { get; }

        /// <summary>
        /// Gets length (in seconds) of the gap.
        /// </summary>
        [Required]
        public double LengthInSeconds => End - Start;
    }
}
