/*
 * Tests the offline fingerprint stores: a persistent one that writes one file per batch under
 * root/client/stream, an in-memory one, and an empty one that keeps nothing. The stores are
 * enumerated in RelativeTo order whatever order the batches were added in. Hashes builds
 * audio-only batches of ten fingerprints that start at the given time.
 */
namespace SoundFingerprinting.Alsavio.Tests
{
    using System;
    using System.IO;
    using System.Linq;

    using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage;
    using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.InMemory;
    using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.Persistent;
    using SoundFingerprinting.Data;

    using Xunit;

    public class OfflineStorageTests
    {
        private static readonly DateTime T0 = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void PersistentStorageKeepsFingerprintsInOrderPurgesTheOldestOverQuotaAndDropsCorruptFiles()
        {
            // An empty extension gives a random path inside the media folder that does not exist
            // yet; it becomes the storage root.
            string root = Media.File(string.Empty);
            // With 2 here the store keeps at most two batches, as the third Add below shows.
            var storage = new PersistentOfflineStorageFactory(root, 2, null).GetOfflineStorage("client", "stream");
            string dir = Path.Combine(root, "client", "stream");

            storage.Add(Hashes(T0.AddSeconds(20), 1));
            storage.Add(Hashes(T0, 2));
            // An empty batch writes no file.
            storage.Add(AVHashes.Empty);
            // File names come from RelativeTo, with dashes in place of the colons in the time.
            Assert.Equal(new[] { "2024-05-01T10-00-00.fp", "2024-05-01T10-00-20.fp" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());
            Assert.Equal(new[] { T0, T0.AddSeconds(20) }, storage.Select(h => h.RelativeTo));
            var read = storage.Get(T0);
            Assert.Equal(Hashes(T0, 2).Audio.Select(f => f.HashBins), read.Audio.Select(f => f.HashBins));
            Assert.Equal(("stream", "file.wav", 10d), (read.Audio.StreamId, read.Audio.Origins.Single(), read.Audio.DurationInSeconds));
            // Get matches only an exact start time; a time inside a batch finds nothing.
            Assert.Null(storage.Get(T0.AddSeconds(5)));

            // The third batch pushes out the oldest, T0, even though T0 was not added first.
            storage.Add(Hashes(T0.AddSeconds(10), 3));
            Assert.Equal(new[] { T0.AddSeconds(10), T0.AddSeconds(20) }, storage.Select(h => h.RelativeTo));
            Assert.False(storage.Contains(T0));

            // Adds an unreadable file and a copy saved under an earlier name than its content's
            // time.
            File.WriteAllText(Path.Combine(dir, "2024-05-01T09-00-00.fp"), "not fingerprints");
            File.Copy(Path.Combine(dir, "2024-05-01T10-00-20.fp"), Path.Combine(dir, "2024-05-01T09-30-00.fp"));
            storage.Remove(storage.Get(T0.AddSeconds(20)));
            Assert.Equal(new[] { T0.AddSeconds(10) }, storage.Select(h => h.RelativeTo));
            // After the removal, the unreadable file and the misnamed copy are gone as well; only
            // the 10-00-10 batch is left.
            Assert.Equal(new[] { "2024-05-01T10-00-10.fp" }, Directory.GetFiles(dir).Select(Path.GetFileName));
        }

        [Fact]
        public void InMemoryStorageKeepsFingerprintsInOrderAndEmptyStorageKeepsNone()
        {
            var memory = new InMemoryOfflineStorageFactory().GetOfflineStorage("client", "stream");
            var empty = new EmptyOfflineStorageFactory().GetOfflineStorage("client", "stream");
            foreach (var storage in new[] { memory, empty })
            {
                storage.Add(Hashes(T0.AddSeconds(20), 1));
                storage.Add(Hashes(T0, 2));
                // A newly built batch with the same start time removes the stored one.
                storage.Remove(Hashes(T0.AddSeconds(20), 1));
            }

            Assert.Equal(new[] { T0 }, memory.Select(h => h.RelativeTo));
            Assert.True(memory.Contains(T0));
            // The in-memory store returns the same instance for both enumeration and Get.
            Assert.Same(memory.Single(), memory.Get(T0));
            Assert.Empty(empty);
            Assert.Null(empty.Get(T0));
        }

        private static AVHashes Hashes(DateTime relativeTo, int seed)
        {
            var random = new Random(seed);
            // i / 8 spaces the fingerprints 0.125 s apart.
            var fingerprints = Enumerable.Range(0, 10).Select(i => new HashedFingerprint(Enumerable.Range(0, 16).Select(_ => random.Next()).ToArray(), (uint)i, i / 8f));
            return new AVHashes(new Hashes(fingerprints, 10, MediaType.Audio, relativeTo, new[] { "file.wav" }, "stream"), null);
        }
    }
}
