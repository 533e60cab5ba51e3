/*
 * Filters a class-typed value, given the query's audio and video hashes.
 */
using SoundFingerprinting.Data;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters
{
    public interface IFilter<T> where T : class
    {
        T Filter(T input, AVHashes queryAVHashes);
    }
}
