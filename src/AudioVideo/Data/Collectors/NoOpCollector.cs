namespace SoundFingerprinting.Alsavio.AudioVideo.Data.Collectors
{
    using System.Collections.Generic;
    using System.Linq;

    using global::FFmpeg.AutoGen.Abstractions;

    /// <summary>
    ///  A special kind of a collector that does nothing.
    /// </summary>
    /// <typeparam name="T">Type of item to collect.</typeparam>
    public class NoOpCollector<T> : ICollector<T>
    {
        /// <summary>
        ///  Collect (no-op) a frame from a video stream.
        /// </summary>
        /// <param name="frame">Frame to collect from.</param>
        public unsafe void Collect(AVFrame* frame)
        {
            // do nothing
        }

        /// <summary>
        ///  Clears all collected items.
        /// </summary>
        public void Clear()
        {
            // do nothing
        }

        /// <summary>
        ///  Gets Raw frames ordered by <see cref="SoundFingerprinting.Data.Frame.SequenceNumber"/> (ascending).
        /// </summary>
        public IEnumerable<T> Collected { get; } = Enumerable.Empty<T>();
    }
}
