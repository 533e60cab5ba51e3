/*
 * Result-entry filter that returns each entry as given; the default filter uses it for audio.
 */
using System.Collections.Generic;
using SoundFingerprinting.Data;
using SoundFingerprinting.Query;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters
{
    public class NoOpResultEntryFilter : IResultEntryFilter
    {
        public ResultEntry Filter(ResultEntry entry, IEnumerable<HashedFingerprint> queryFingerprints)
        {
            return entry;
        }
    }
}
