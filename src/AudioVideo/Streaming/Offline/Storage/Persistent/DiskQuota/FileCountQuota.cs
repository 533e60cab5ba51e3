/*
 * Limits how many fingerprint files a directory may hold. It counts the files that match the
 * naming strategy's glob in that directory on every read of `IsExceeded`, and reports the limit as
 * exceeded only when the count is strictly above the quota. The constructor requires a non-blank
 * directory. A quota of `uint.MaxValue` turns the check off. File-system errors during counting
 * are logged and the count is treated as zero, so a directory that cannot be read never counts as
 * over quota.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.Persistent.DiskQuota
{
    using System;
    using System.IO;

    using Microsoft.Extensions.Logging;

    internal class FileCountQuota : IDiskQuota
    {
        private readonly ILogger<FileCountQuota>? logger;
        private readonly string dir;
        private readonly uint quota;
        /// <summary>
        /// Must use the same glob as the storage that writes the files, or the count would include
        /// or miss the wrong files.
        /// </summary>
        private readonly IFileNamingStrategy fileNamingStrategy;

        public FileCountQuota(
            string dir,
            uint quota,
            IFileNamingStrategy fileNamingStrategy,
            ILoggerFactory? loggerFactory)
        {
            if (string.IsNullOrWhiteSpace(dir))
            {
                throw new ArgumentException("Directory is required", nameof(dir));
            }

            this.logger = loggerFactory?.CreateLogger<FileCountQuota>();
            this.dir = dir;
            this.quota = quota;
            this.fileNamingStrategy = fileNamingStrategy;
        }

        /// <summary>
        /// Uses `DefaultFileNamingStrategy`, which counts `*.fp` files.
        /// </summary>
        public FileCountQuota(
            string dir,
            uint quota,
            ILoggerFactory? loggerFactory) : this(
            dir,
            quota,
            new DefaultFileNamingStrategy(),
            loggerFactory)
        {
        }

        public bool IsExceeded
        {
            get
            {
                // `uint.MaxValue` acts as "unlimited" and skips the directory scan entirely.
                if (this.quota >= uint.MaxValue)
                {
                    return false;
                }

                var currentCount = 0;
                try
                {
                    // `GetFiles` with a pattern searches only the top directory, so files in
                    // subdirectories are not counted.
                    currentCount = Directory.GetFiles(this.dir, this.fileNamingStrategy.Glob).Length;
                }
                catch (Exception e) when (
                                            e is IOException ||
                                            e is UnauthorizedAccessException ||
                                            e is ArgumentException ||
                                            e is ArgumentNullException ||
                                            e is PathTooLongException ||
                                            e is DirectoryNotFoundException)
                {
                    this.logger?.LogError(
                        e,
                        $"Could not get number of files stored on disk {this.dir}");
                }

                // Reaching the quota exactly is allowed: with a quota of 100, 100 files is fine
                // and 101 is exceeded.
                if (currentCount <= this.quota)
                {
                    return false;
                }

                this.logger?.LogWarning(
                    $"[Offline Storage] File count quota exceeded: {currentCount} > {this.quota}");

                return true;
            }
        }
    }
}
