/*
 * Gives each client and stream its own directory under a root path and returns persistent storage
 * there. If that directory cannot be created, it returns an empty storage instead. The constructor
 * tries to create the root and only logs a failure, so later per-stream creation decides which
 * kind of storage is returned.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.Persistent
{
    using System;
    using System.IO;

    using SoundFingerprinting.Configuration;
    using Microsoft.Extensions.Logging;

    public class PersistentOfflineStorageFactory : IOfflineStorageFactory
    {
        private readonly ILogger<PersistentOfflineStorageFactory>? logger;
        private readonly string rootPath;
        private readonly int fileCountQuota;
        private readonly ILoggerFactory? loggerFactory;
        
        public PersistentOfflineStorageFactory(string rootPath, int fileCountQuota, ILoggerFactory? loggerFactory)
        {
            this.logger = loggerFactory?.CreateLogger<PersistentOfflineStorageFactory>();
            this.rootPath = rootPath;
            // A failure here is not fatal, and the factory is still constructed.
            if (!Directory.Exists(rootPath))
            {
                try
                {
                    Directory.CreateDirectory(rootPath);
                }
                catch (Exception exception)
                {
                    this.logger?.LogError(
                        exception,
                        $"Could not created offline storage directory {rootPath}. Will return empty offline storages.");
                }
            }
            this.fileCountQuota = fileCountQuota;
            this.loggerFactory = loggerFactory;
        }

        public IOfflineStorage GetOfflineStorage(string clientId, string streamId)
        {
            // The layout is root/clientId/streamId, so each stream's files and its quota are
            // counted separately.
            var path = Path.Combine(rootPath, clientId, streamId);
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception exception)
                {
                    this.logger?.LogError(
                        exception,
                        "Could not created offline storage directory for client " + clientId + " and stream " + streamId);
                    // Callers get a working but empty storage instead of an exception.
                    return new EmptyOfflineStorage();
                }
            }

            // Under the default unchecked conversion, a negative quota wraps around; for example,
            // -1 becomes `uint.MaxValue`, which `FileCountQuota` treats as unlimited. Each call
            // creates a new storage object, which checks the quota on construction.
            return new PersistentFingerprintStorage(path, (uint)this.fileCountQuota, this.loggerFactory);
        }
    }
}
