/*
 * Combines several disk quotas and reports the limit as exceeded as soon as any one of them is
 * exceeded. An empty collection is never exceeded.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.Persistent.DiskQuota
{
    using System.Collections.Generic;
    using System.Linq;

    internal class CompositeDiskQuota : IDiskQuota
    {
        private readonly IReadOnlyCollection<IDiskQuota> quotas;

        public CompositeDiskQuota(IReadOnlyCollection<IDiskQuota> quotas) => this.quotas = quotas;

        public bool IsExceeded => this.quotas.Any(q => q.IsExceeded);
    }
}
