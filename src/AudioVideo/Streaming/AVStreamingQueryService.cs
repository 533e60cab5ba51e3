/*
 * Routes streaming queries to one station service per stream id, created lazily and kept in a
 * concurrent dictionary. Each station gets its own persistent fingerprint storage in a subfolder
 * of the offline storage path named after the stream id. It shares the model service, result
 * filter, both callbacks, config, channel capacity and cancellation token with every other
 * station. When restoring is requested, the constructor creates a station for each existing
 * subfolder before any query arrives. Stopping awaits each station's graceful stop in turn, and
 * disposing disposes every station that implements IDisposable.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SoundFingerprinting.Content;
using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Config;
using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.Persistent;
using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results;
using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters;
using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Station;
using SoundFingerprinting.Query;


namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming
{
    public sealed class AVStreamingQueryService: IAVStreamingQueryService, IDisposable
    {
        private readonly ILogger<AVStreamingQueryService>? logger;
    
        private readonly IModelService modelService;
        private readonly IFilter<AVResultEntry> resultFilter;
        private readonly Action<AVFileFingerprintedResult> fileFingerprintedCallback;
        private readonly Action<AVQueryResult> callback;
        private readonly AVStreamingQueryConfiguration config;
        /// <summary>
        /// Keyed by stream id; the code here only ever adds entries, through GetOrAddStream.
        /// </summary>
        private readonly ConcurrentDictionary<string, IAVStationQueryService> stations;
        private readonly CancellationToken cancellationToken;
        private readonly int channelMaxCapacity;
        private readonly ILoggerFactory? loggerFactory;
        
        /// <summary>
        /// Makes a second Dispose call, or the finalizer after an explicit Dispose, return without
        /// doing anything.
        /// </summary>
        private bool disposed;
    
        /// <summary>
        /// Builds a DefaultAVResultFilter from the model service and config; by default it restores
        /// nothing, uses a channel capacity of 720 and logs nothing.
        /// </summary>
        public AVStreamingQueryService(
            AlsavioModelService alsavioModelService,
            Action<AVQueryResult> successCallback,
            Action<AVFileFingerprintedResult> fileFingerprintedCallback,
            AVStreamingQueryConfiguration config,
            CancellationToken cancellationToken, 
            bool restoreStreamsFromOfflineStorage = false,
            int channelMaxCapacity = 720,
            ILoggerFactory? loggerFactory = null)
            : this(
            alsavioModelService,  
            new DefaultAVResultFilter(alsavioModelService, config, loggerFactory),
            successCallback,
            fileFingerprintedCallback,
            config, 
            cancellationToken,
            restoreStreamsFromOfflineStorage,
            channelMaxCapacity,
            loggerFactory)
        {
        }

        public AVStreamingQueryService(
            IModelService modelService,
            IFilter<AVResultEntry> resultFilter,
            Action<AVQueryResult> callback,
            Action<AVFileFingerprintedResult> fileFingerprintedCallback,
            AVStreamingQueryConfiguration config,
            CancellationToken cancellationToken, 
            bool restoreStreamsFromOfflineStorage,
            int channelMaxCapacity,
            ILoggerFactory? loggerFactory)
        {
            // The logger is null when no factory is given, so every log call goes through the
            // null-conditional operator.
            this.logger = loggerFactory?.CreateLogger<AVStreamingQueryService>();
            this.modelService = modelService;
            this.resultFilter = resultFilter;
            this.fileFingerprintedCallback = fileFingerprintedCallback;
            this.callback = callback;
            this.config = config;
            this.stations = new ConcurrentDictionary<string, IAVStationQueryService>();
            this.cancellationToken = cancellationToken;
            this.channelMaxCapacity = channelMaxCapacity;
            this.loggerFactory = loggerFactory;
            
            // Restoring runs last because GetOrAddStream reads config, loggerFactory and the other
            // fields; calling it earlier would build stations with unset values.
            if (restoreStreamsFromOfflineStorage)
            {
                RestoreStreams();
            }
        }

        public void Query(string path, string streamId, DateTime captureTime, SoundFingerprinting.Data.MediaType mediaType)
        {
            // The first query for an unknown stream id creates that stream's station and storage.
            IAVStationQueryService stream = GetOrAddStream(streamId);
            var file = new StreamingFile(path, captureTime, streamId, mediaType);
            stream.Query(file);
        }

        public async Task StopService()
        {
            // Stations are stopped one at a time; enumerating a ConcurrentDictionary stays valid
            // even if streams are added during an await.
            foreach (var station in stations)
            {
                this.logger?.LogInformation("Trying to gracefully shutdown station {StreamId}", station.Key);
                await station.Value.GracefullyStop();
            }
        }
        
        /// <summary>
        /// Restores offline streams
        /// </summary>
        private void RestoreStreams()
        {
            // A missing storage folder means there is nothing to restore, so no stations are
            // created.
            if (!Directory.Exists(config.OfflineStorage.Path))
            {
                return;
            }

            // Each subfolder name is taken as a stream id, which is the same folder GetOrAddStream
            // later points that stream's storage at.
            var streamIds = Directory.EnumerateDirectories(config.OfflineStorage.Path).Select(d => new DirectoryInfo(d).Name).ToList();
            foreach (var streamId in streamIds)
            {
                GetOrAddStream(streamId);
            }
        }
        
        private IAVStationQueryService GetOrAddStream(string streamId)
        {
            // Under concurrent calls for the same new id, ConcurrentDictionary may run this
            // factory more than once and keep only one result.
            return stations.GetOrAdd(streamId, id =>
            {
                var storage = new PersistentFingerprintStorage(
                    Path.Combine(config.OfflineStorage.Path, id),
                    config.OfflineStorage.FileCountQuota,
                    this.loggerFactory);
                
                return new AVStationQueryService(
                    id, 
                    this.modelService, 
                    storage, 
                    this.resultFilter,
                    this.callback, 
                    this.fileFingerprintedCallback, 
                    this.config, 
                    this.channelMaxCapacity,
                    this.cancellationToken,
                    loggerFactory ?? new NullLoggerFactory());
            });
        }

        #region Disposable
        ~AVStreamingQueryService()
        {
            // False keeps the finalizer from touching the stations, which are managed objects.
            Dispose(false);
        }
        
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Stations that do not implement IDisposable are skipped by the as-cast.
                foreach (var stationQueryService in stations)
                {
                    (stationQueryService.Value as IDisposable)?.Dispose();
                }
            }
            
            disposed = true;
        }
    
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
