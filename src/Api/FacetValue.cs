using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api
{
    /// <summary>
    /// Represents column to value match map.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public class FacetValue
    {
        /// <summary>
        /// FacetValue constructor.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="count">Absolute match count.</param>
        public FacetValue(string name, int count)
        {
            Name = name;
            Count = count;
        }

        /// <summary>
        /// Gets attribute name.
        /// </summary>
        [ProtoMember(1)]
        public string Name { get; }

        /// <summary>
        /// Gets the absolute column count.
        /// </summary>
        [ProtoMember(2)]
        public int Count { get; }
    }
}
