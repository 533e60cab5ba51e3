/*
 * Filters one result entry against the query fingerprints, returning an entry or null.
 */
using System.Collections.Generic;
using SoundFingerprinting.Data;
using SoundFingerprinting.Query;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters
{
    public interface IResultEntryFilter
    {
        ResultEntry? Filter(ResultEntry entry, IEnumerable<HashedFingerprint> queryFingerprints);
    }
}
