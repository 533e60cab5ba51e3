/*
 * Runs filters in the order they were added, giving each one the previous output together with the
 * same query hashes.
 */
using System.Collections.Generic;
using SoundFingerprinting.Data;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters
{
    public class FilterChain<T> : IFilter<T> where T : class
    {
        private readonly IList<IFilter<T>> filters = new List<IFilter<T>>();

        /// <summary>
        /// Returns this so that calls can be chained.
        /// </summary>
        public FilterChain<T> Add(IFilter<T> filter)
        {
            this.filters.Add(filter);
            return this;
        }

        public T Filter(T input, AVHashes queryAVHashes)
        {
            // Null input short-circuits. An empty chain returns the input unchanged, and a null
            // returned by one filter is handed to the next.
            if (input == null)
            {
                return null;
            }

            T result = input;
            foreach (var filter in filters)
            {
                result = filter.Filter(result, queryAVHashes);
            }

            return result;
        }
    }
}
