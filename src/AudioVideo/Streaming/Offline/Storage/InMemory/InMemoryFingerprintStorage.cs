/*
 * Keeps captures in memory keyed by their `RelativeTo` time, and enumerates them in time order.
 * For a time already present, the first capture added stays and later ones are ignored. `Get`
 * finds an entry by scanning the values for a matching `RelativeTo`. If there is no match it
 * returns null.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.InMemory
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.Data;

    /// <summary>
    ///  <para>
    ///  In memory fingerprint storage based on SortedDictionary
    ///  </para>
    /// </summary>
    internal class InMemoryFingerprintStorage : IOfflineStorage
    {
        /// <summary>
        /// The key is always the entry's own `RelativeTo`, so key and value stay consistent.
        /// </summary>
        private readonly SortedDictionary<DateTime, AVHashes> storage = new SortedDictionary<DateTime, AVHashes>();

        public void Add(AVHashes fingerprints)
        {
            // Null, empty and already-present captures are silently skipped, so `Add` never
            // overwrites.
            if (fingerprints is null || fingerprints.IsEmpty || Contains(fingerprints))
            {
                return;
            }

            storage[fingerprints.RelativeTo] = fingerprints;
        }

        public bool Contains(DateTime captureTime)
        {
            return storage.ContainsKey(captureTime);
        }

        public bool Contains(AVHashes fingerprints)
        {
            return Contains(fingerprints.RelativeTo);
        }

        public AVHashes? Get(DateTime captureTime)
        {
            return storage.Values.FirstOrDefault(v => v.RelativeTo.Equals(captureTime));
        }

        public void Remove(AVHashes fingerprints)
        {
            // Removing a time that is not stored leaves the dictionary unchanged.
            storage.Remove(fingerprints.RelativeTo);
        }

        public IEnumerator<AVHashes> GetEnumerator()
        {
            return storage.Values.OrderBy(v => v.RelativeTo).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
