/*
 * Builds the default AVResultEntry filter as a chain holding one per-modality filter. That filter
 * leaves audio results untouched and applies structural-similarity filtering, configured from the
 * video settings and the original points reader, to video results. Filter delegates straight to
 * the chain.
 */
using System;
using Microsoft.Extensions.Logging;

using SoundFingerprinting.Configuration;
using SoundFingerprinting.Alsavio.OriginalPoints;
using SoundFingerprinting.Query;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters
{
    public class DefaultAVResultFilter : IFilter<AVResultEntry>
    {
        private readonly FilterChain<AVResultEntry> chain;

        public DefaultAVResultFilter(IOriginalPointsReader originalPointsReader, AVQueryConfiguration config, ILoggerFactory loggerFactory)
        {
            // Config is checked first because config.Video is read when building the video filter.
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // Only one stage is added; any further stages would run after it, in order of
            // addition.
            this.chain = new FilterChain<AVResultEntry>();

            var audioFilter = new NoOpResultEntryFilter();
            var videoFilter = new StructuralSimilarityFilter(originalPointsReader, config.Video, loggerFactory);

            var avResultEntryFilter = new AVResultEntryFilter(audioFilter, videoFilter);
            this.chain.Add(avResultEntryFilter);
        }

        public AVResultEntry Filter(AVResultEntry result, SoundFingerprinting.Data.AVHashes queryAVHashes)
        {
            return this.chain.Filter(result, queryAVHashes);
        }
    }
}
