/*
 * Applies separate audio and video result filters to the two halves of an AVResultEntry and
 * rebuilds the entry from whatever survives. Each half is filtered against the matching half of
 * the query hashes. The entry is dropped as null only when both halves end up null, whether they
 * were missing on input or removed by their filter.
 */
using System.Linq;
using System.Collections.Generic;
using SoundFingerprinting.Data;
using SoundFingerprinting.Query;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters
{
    public class AVResultEntryFilter : IFilter<AVResultEntry>
    {
        private readonly IResultEntryFilter audioFilter;
        private readonly IResultEntryFilter videoFilter;

        public AVResultEntryFilter(IResultEntryFilter audioFilter, IResultEntryFilter videoFilter)
        {
            this.audioFilter = audioFilter;
            this.videoFilter = videoFilter;
        }

        public AVResultEntry Filter(AVResultEntry avResultEntry, AVHashes queryAVHashes)
        {
            if (avResultEntry == null)
            {
                return null;
            }

            var (a, v) = avResultEntry;
            var filteredAudio = Filter(this.audioFilter, a, queryAVHashes.Audio);
            var filteredVideo = Filter(this.videoFilter, v, queryAVHashes.Video);

            // Example: audio passes and video is filtered out, so the rebuilt entry keeps audio
            // with a null video.
            if (filteredAudio == null && filteredVideo == null)
            {
                return null;
            }

            return new AVResultEntry(filteredAudio, filteredVideo);
        }

        /// <summary>
        /// A missing half is returned as null without calling the filter, and missing query
        /// fingerprints become an empty sequence, so filters never receive null fingerprints.
        /// </summary>
        private static ResultEntry Filter(IResultEntryFilter filter, ResultEntry entry, IEnumerable<HashedFingerprint> queryFingerprints)
        {
            if (entry == null)
            {
                return null;
            }

            return filter.Filter(entry, queryFingerprints ?? Enumerable.Empty<HashedFingerprint>());
        }
    }
}
