/*
 * Stores each capture as one file in a directory: gzip-compressed, length-prefixed protobuf of
 * `AVFingerprints`, named from the capture's `RelativeTo` time. Existence checks, lookups and
 * removals all go through `GetPath`, so a capture is found only when its file name matches its
 * time. Enumeration lists files in name order and deserializes them lazily. Unreadable files, and
 * files whose content does not match their name, are deleted and skipped. A disk quota is enforced
 * at construction and after every `Add`, deleting the earliest-named files first. Errors from disk
 * operations are logged rather than thrown.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.Persistent
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.Persistent.DiskQuota;
    using Microsoft.Extensions.Logging;
    using global::ProtoBuf;

    internal class PersistentFingerprintStorage : IOfflineStorage
    {
        private readonly ILogger<PersistentFingerprintStorage>? logger;

        private readonly string dir;
        private readonly IDiskQuota diskQuota;
        private readonly IFileNamingStrategy fileNamingStrategy;

        /// <summary>
        /// Trims the directory right away, so an over-quota directory left from earlier is purged
        /// before first use.
        /// </summary>
        private PersistentFingerprintStorage(
            string dir,
            IDiskQuota diskQuota,
            IFileNamingStrategy fileNamingStrategy,
            ILoggerFactory? loggerFactory)
        {
            this.logger = loggerFactory?.CreateLogger<PersistentFingerprintStorage>();
            this.dir = dir;
            this.diskQuota = diskQuota;
            this.fileNamingStrategy = fileNamingStrategy;
            CheckDiskQuota();
        }

        /// <summary>
        /// The quota watches the same directory with the same default naming, so the files it
        /// counts are the files this storage writes and purges.
        /// </summary>
        public PersistentFingerprintStorage(
            string dir,
            uint fileCountQuota,
            ILoggerFactory? loggerFactory) : this(
            dir,
            new CompositeDiskQuota(new IDiskQuota[]
            {
                new FileCountQuota(dir, fileCountQuota, loggerFactory)
            }),
            new DefaultFileNamingStrategy(),
            loggerFactory)
        {
        }

        public void Add(AVHashes avHashes)
        {
            // An existing file for the same second means the capture is kept as first written and
            // not overwritten.
            if (avHashes is null || avHashes.IsEmpty || Contains(avHashes))
            {
                return;
            }

            try
            {
                // Recreates the directory in case it was removed after the factory created it.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The streams are disposed in reverse order: the buffer flushes into gzip, gzip
                // writes its trailer, and then the `FileStream` is closed by its own `using`,
                // since `leaveOpen` keeps gzip from closing it.
                using (var file = new FileStream(GetPath(avHashes.RelativeTo), System.IO.FileMode.Create))
                using (var zip = new GZipStream(file, CompressionLevel.Fastest, leaveOpen: true))
                using (var buffer = new BufferedStream(zip))
                {
                    var avFingerprints = AVFingerprints.FromAvHashes(avHashes);
                    // The `Fixed32` prefix style must match the one used in `Deserialize`.
                    Serializer.SerializeWithLengthPrefix(buffer, avFingerprints, PrefixStyle.Fixed32);
                }
            }
            catch (Exception exception)
            {
                // Uses audio origins when present, otherwise video, only to identify the capture
                // in the log.
                var origin = string.Join(",", avHashes.Audio?.Origins ?? avHashes.Video?.Origins ?? Enumerable.Empty<string>());
                logger?.LogError(exception, "Failed to add fingerprints for: {Origin}", origin);
            }

            // Runs even when the write failed. Because the earliest names are purged first, a new
            // capture is removed only if it sorts before all other files.
            CheckDiskQuota();
        }

        public bool Contains(DateTime captureTime)
        {
            return File.Exists(GetPath(captureTime));
        }

        public bool Contains(AVHashes fingerprints)
        {
            return Contains(fingerprints.RelativeTo);
        }

        public AVHashes? Get(DateTime captureTime)
        {
            // Returns null when there is no file. It returns `AVHashes.Empty` when a file existed
            // but could not be read or did not match its name, in which case `Deserialize` has
            // already deleted it.
            return !Contains(captureTime)
                ? null
                : Deserialize(GetPath(captureTime))?.ToAvHashes() ?? AVHashes.Empty;
        }

        public void Remove(AVHashes fingerprints)
        {
            if (Contains(fingerprints))
            {
                SafeDelete(GetPath(fingerprints.RelativeTo));
            }
        }

        /// <summary>
        /// `ListFiles` returns a materialized list, so files deleted during iteration do not
        /// disturb it. Each file is read only when the enumerator reaches it, in name order, which
        /// is chronological for the default naming.
        /// </summary>
        public IEnumerator<AVHashes> GetEnumerator() =>
            ListFiles()
                .Select(Deserialize)
                .Where(fingerprints => fingerprints != null)
                .Select(fingerprints => fingerprints.ToAvHashes())
                .GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();

        private string GetPath(DateTime captureTime)
        {
            var fileName = fileNamingStrategy.GetFileName(captureTime);
            return Path.Combine(dir, fileName);
        }

        // Returns an enumerable collection of files that represent fingeprints of the stream and are ordered by file name.
        private IEnumerable<string> ListFiles()
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    // Sorting by full path orders files by name, since all of them share the same
                    // directory.
                    return Directory.GetFiles(dir, fileNamingStrategy.Glob).OrderBy(f => f).ToList();
                }
            }
            catch (Exception exception)
            {
                logger?.LogError(exception, "Failed to list files in: {Directory}", dir);
            }

            return Enumerable.Empty<string>();
        }

        private AVFingerprints? Deserialize(string file)
        {
            try
            {
                AVFingerprints result;
                using (var fileStream = new FileStream(file, System.IO.FileMode.Open, FileAccess.Read))
                using (var zip = new GZipStream(fileStream, CompressionMode.Decompress, leaveOpen: true))
                {
                    // Reads exactly the length-prefixed message written by `Add`, decompressing
                    // the gzip stream.
                    result = Serializer.DeserializeWithLengthPrefix<AVFingerprints>(zip, PrefixStyle.Fixed32);
                }

                // Checks that the path derived from the restored capture's `RelativeTo` exists. A
                // file whose content maps to a different name would otherwise be listed by
                // enumeration yet missed by `Get`, `Contains` and `Remove`.
                if (!Contains(result.ToAvHashes()))
                {
                    logger?.LogWarning(
                        "Identified an FP file that has a capture time <-> filename mismatch {CaptureTime} != {FileName}, deleting it to prevent the persistent storage getting stuck on it",
                        result.CaptureTime,
                        file);
                    SafeDelete(file);

                    return null;
                }

                return result;
            }
            catch (Exception exception)
            {
                logger?.LogError(exception, "Failed to deserialize fingerprints from {File}", file);
                SafeDelete(file);
                return null;
            }
        }

        private void SafeDelete(string file)
        {
            try
            {
                // `File.Delete` does nothing when the file is already gone; other errors are
                // logged and swallowed.
                File.Delete(file);
            }
            catch (Exception exception)
            {
                logger?.LogError(exception, "Failed to delete fingerprints file {File}", file);
            }
        }

        private void CheckDiskQuota()
        {
            try
            {
                if (!diskQuota.IsExceeded)
                {
                    return;
                }

                // Deletes one file at a time in name order and re-checks after each. With a
                // file-count quota of 3 and 5 files, it deletes the first (4 left, still exceeded)
                // and the second (3 left, not exceeded), then stops.
                foreach (var file in ListFiles())
                {
                    this.logger?.LogWarning("[Offline Storage] Disk quota exceeded, purging {File}", file);
                    this.SafeDelete(file);

                    if (!diskQuota.IsExceeded)
                    {
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                logger?.LogError(exception, "Disk quota check failed");
            }
        }
    }
}
