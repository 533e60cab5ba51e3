namespace SoundFingerprinting.Alsavio.AudioVideo.Data.Collectors
{
    using System.Collections.Generic;

    using global::FFmpeg.AutoGen.Abstractions;

    /// <summary>
    ///  Collects items of type <typeparamref name="T"/> from FFmpeg frames.
    /// </summary>
    /// <typeparam name="T">Type of item to collect.</typeparam>
    public interface ICollector<T>
    {
        IEnumerable<T> Collected { get; }

        unsafe void Collect(AVFrame* frame);

        /// <summary>
        /// The data service calls this after each track so chunks don't carry over.
        /// </summary>
        void Clear();
    }
}
