/*
 * Runs a continuous realtime query for one station. Query enqueues streaming files into a channel
 * sized by channelMaxCapacity, and a loop started in the constructor reads that channel through a
 * realtime query command built on the model service and an FFmpeg media service. Each file's
 * hashes go to the file-fingerprinted callback, and each query result is filtered, split into
 * audio and video results, and passed to the result callback. The loop restarts after a backoff
 * delay if the command returns unexpectedly, and it ends on a shutdown request or cancellation.
 * GracefullyStop closes the channel and waits for the loop; Dispose closes it without waiting.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using SoundFingerprinting.Builder;
using SoundFingerprinting.Command;
using SoundFingerprinting.Configuration;
using SoundFingerprinting.Content;
using SoundFingerprinting.Data;
using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Config;
using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results;
using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters;
using SoundFingerprinting.Media;
using SoundFingerprinting.Query;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Station
{
    using SoundFingerprinting.Alsavio.AudioVideo.Data;
    using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage;

    internal class AVStationQueryService: IAVStationQueryService, IDisposable
    {
        private readonly ILogger<AVStationQueryService> logger;
        private readonly IOfflineStorage offlineStorage;
        private readonly IFilter<AVResultEntry> resultFilter;
        private readonly Action<AVQueryResult> callback;
        private readonly ChannelRealtimeCollection<StreamingFile> channelRealtimeCollection;
        /// <summary>
        /// This is the task of the running loop; its result is the total seconds processed across
        /// all restarts.
        /// </summary>
        private readonly Task<double> queryLoopAwaiter;
        private readonly IQueryCommandBuilder queryCommandBuilder;

        /// <summary>
        /// GracefullyStop and Dispose set this, so the loop treats the query command's next return
        /// as a requested stop rather than a failure.
        /// </summary>
        private bool gracefulShutdownRequested;

        public AVStationQueryService(
            string stationId,
            IModelService modelService,
            IOfflineStorage offlineStorage,
            IFilter<AVResultEntry> resultFilter,
            Action<AVQueryResult> callback,
            Action<AVFileFingerprintedResult> fileFingerprintedCallback,
            AVStreamingQueryConfiguration streamingConfig,
            int channelMaxCapacity,
            CancellationToken cancellationToken,
            ILoggerFactory loggerFactory)
        {
            this.StationId = stationId;
            logger = loggerFactory.CreateLogger<AVStationQueryService>();
            this.offlineStorage = offlineStorage;
            this.resultFilter = resultFilter;
            this.callback = callback;

            IMediaService mediaService = new FFmpegDataService(loggerFactory);
            this.channelRealtimeCollection = new ChannelRealtimeCollection<StreamingFile>(channelMaxCapacity, loggerFactory);
            this.queryCommandBuilder = new QueryCommandBuilder(loggerFactory);
            // Calling the async method starts the loop immediately, so querying begins before the
            // constructor returns.
            this.queryLoopAwaiter = GetRealtimeQueryLoopAwaiter(modelService, mediaService, fileFingerprintedCallback, streamingConfig, cancellationToken);

            // This continuation only logs: the total query time when the loop returns, or the
            // exception when it faults. Nothing rethrows the exception.
            this.queryLoopAwaiter.ContinueWith(task =>
            {
                try
                {
                    double totalQueryTime = task.GetAwaiter().GetResult();
                    logger?.LogInformation("Query loop for station {StationId} finished. Total query time {QueryLength}", stationId, totalQueryTime);
                }
                catch (Exception e)
                {
                    logger?.LogError(e, "Query loop for {StationId} failed. This should never happen!", stationId);
                }

                return 0;
            });
        }

        private string StationId { get; }

        public void Query(StreamingFile streamingFile)
        {
            // Files whose RelativeTo is already in offline storage are skipped instead of queued.
            if (offlineStorage.Contains(streamingFile.RelativeTo))
            {
                return;
            }

            this.channelRealtimeCollection.Add(streamingFile);
        }

        public async Task GracefullyStop()
        {
            // The flag is set before the channel is completed, so that when the query command
            // returns, the loop sees it and exits instead of restarting.
            gracefulShutdownRequested = true;
            this.channelRealtimeCollection.CompleteAdding();
            await this.queryLoopAwaiter;
        }

        public void Dispose()
        {
            // This does the same as a graceful stop but does not await the loop, so the loop may
            // still be running after Dispose returns.
            gracefulShutdownRequested = true;
            this.channelRealtimeCollection.CompleteAdding();
        }

        private async Task<double> GetRealtimeQueryLoopAwaiter(
            IModelService modelService,
            IMediaService mediaService,
            Action<AVFileFingerprintedResult> fileFingerprintedCallback,
            AVStreamingQueryConfiguration streamingConfig,
            CancellationToken cancellationToken)
        {
            double queryLength = 0d;
            // The same backoff policy instance is used by the query command's config and by the
            // restart logic below; Success is recorded once before the first run.
            var errorBackoffPolicy = streamingConfig.BackoffPolicy;
            errorBackoffPolicy.Success();
            // The loop ends only by returning after a stop request or cancellation, or by an
            // exception, such as the one Task.Delay throws when the token is cancelled during a
            // backoff wait.
            while (true) // exit via cancellation token
            {
                double ql = await this.queryCommandBuilder
                    .BuildRealtimeQueryCommand()
                    .From(this.channelRealtimeCollection)
                    .WithRealtimeQueryConfig(config =>
                    {
                        config.DelayStrategy = streamingConfig.DelayStrategy;
                        config.ErrorBackoffPolicy = errorBackoffPolicy;
                        config.OfflineStorage = offlineStorage;
                        config.SuccessCallback = SuccessCallback;
                        config.ResultEntryFilter = new CompletedRealtimeMatchResultEntryFilter();
                        config.OngoingResultEntryFilter = new OngoingRealtimeResultEntryFilter(minConfidence: 0.2, minTrackLength: 5);
                        config.ErrorCallback = (exception, hashes) => logger.LogError(exception, "An error occured while querying stream {StationId}", StationId);
                        config.QueryConfiguration = streamingConfig;
                        return config;
                    })
                    .InterceptHashes(hashes => SafeInvokeCallback(fileFingerprintedCallback, hashes))
                    .UsingServices(modelService, mediaService)
                    .Query(cancellationToken);

                // ql holds the seconds processed by this run; queryLength adds up all runs, so
                // runs of 600 s and 120 s give 720.
                queryLength += ql;
                if (cancellationToken.IsCancellationRequested || gracefulShutdownRequested)
                {
                    logger.LogInformation("Graceful shutdown requested after processing {QueryLength} seconds on stream {StreamId}", queryLength, StationId);
                    return queryLength;
                }

                // Reaching this point means the command returned with no stop requested. The
                // return is recorded as a failure, and the loop waits the policy's remaining delay
                // before building a new command.
                logger.LogError("Realtime query command loop finished execution after {QueryLength} seconds even though shutdown was not requested, restarting the realtime query loop", ql);
                errorBackoffPolicy.Failure();
                await Task.Delay(errorBackoffPolicy.RemainingDelay, cancellationToken);
            }
        }

        /// <summary>
        /// Entries are ordered by MatchedAt, then TrackId, filtered against the query hashes, and
        /// null results are dropped before they are split by modality. Example: three surviving
        /// entries that all have audio, two of which also have video, give three audio entries and
        /// two video entries.
        /// </summary>
        private void SuccessCallback(AVQueryResult result)
        {
            var avHashes = result.QueryHashes;
            var entries = result.ResultEntries
                .OrderBy(a => a.MatchedAt)
                .ThenBy(a => a.TrackId)
                .Select(entry => resultFilter.Filter(entry, avHashes))
                .Where(entry => entry != null)
                .ToList();

            var audioEntries = entries.Where(a => a.Audio != null).Select(a => a.Audio).ToList();
            var videoEntries = entries.Where(a => a.Video != null).Select(a => a.Video).ToList();

            // A QueryResult is built only for a modality that has entries, with missing hashes or
            // stats replaced by empty hashes and zero stats; a modality with no entries is passed
            // as null.
            var audioResults = audioEntries.Any() ? new QueryResult(audioEntries, avHashes.Audio ?? Hashes.GetEmpty(MediaType.Audio), result.QueryCommandStats.Audio ?? QueryCommandStats.Zero()) : null;
            var videoResults = videoEntries.Any() ? new QueryResult(videoEntries, avHashes.Video ?? Hashes.GetEmpty(MediaType.Video), result.QueryCommandStats.Video ?? QueryCommandStats.Zero()) : null;

            // The callback always receives the original query hashes and combined stats, even when
            // both result halves are null.
            callback.Invoke(new AVQueryResult(
                a: audioResults,
                v: videoResults,
                avHashes,
                result.QueryCommandStats));
        }

        private AVHashes SafeInvokeCallback(Action<AVFileFingerprintedResult> fileFingerprintedCallback, AVHashes hashes)
        {
            // The path is the first origin of the audio hashes, otherwise of the video hashes,
            // otherwise empty.
            string path = hashes.Audio?.Origins.FirstOrDefault() ?? hashes.Video?.Origins.FirstOrDefault() ?? string.Empty;
            // Failures while building fingerprints or inside the callback are logged and
            // swallowed, so they do not propagate into the query command. The hashes are returned
            // unchanged in every case.
            try
            {
                var result = new AVFileFingerprintedResult(path, AVFingerprints.FromAvHashes(hashes));
                fileFingerprintedCallback.Invoke(result);
            }
            catch (Exception e)
            {
                logger?.LogError(e, "Failed to call file fingerprinted callback for {Path} and fingerprints {Hashes}", path, hashes);
            }

            return hashes;
        }
    }
}
