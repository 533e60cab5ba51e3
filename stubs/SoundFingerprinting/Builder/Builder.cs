// Stands in for the SoundFingerprinting core library: fingerprint, query and real-time query commands (SoundFingerprinting.Builder).
namespace SoundFingerprinting.Builder
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;

    using SoundFingerprinting.Audio;
    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.Content;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Media;
    using SoundFingerprinting.Query;

    public class FingerprintCommandBuilder
    {
        public static FingerprintCommandBuilder Instance { get; } = new FingerprintCommandBuilder();

        public FingerprintCommand BuildFingerprintCommand() => new FingerprintCommand();
    }

    public class FingerprintCommand
    {
        private AVFingerprintConfiguration configuration = new DefaultAVFingerprintConfiguration();
        private IMediaService mediaService;
        private string file;
        private MediaType mediaType;
        private AVTrack track;

        public FingerprintCommand From(string pathToFile, MediaType type = MediaType.Audio)
        {
            this.file = pathToFile;
            this.mediaType = type;
            return this;
        }

        public FingerprintCommand From(AVTrack avTrack)
        {
            this.track = avTrack;
            return this;
        }

        public FingerprintCommand From(AudioSamples samples) => this.From(new AVTrack(new AudioTrack(samples), null));

        public FingerprintCommand From(Frames frames) => this.From(new AVTrack(null, new VideoTrack(frames)));

        public FingerprintCommand WithFingerprintConfig(AVFingerprintConfiguration config)
        {
            this.configuration = config;
            return this;
        }

        public FingerprintCommand WithFingerprintConfig(Func<AVFingerprintConfiguration, AVFingerprintConfiguration> amend)
        {
            this.configuration = amend(this.configuration);
            return this;
        }

        public FingerprintCommand UsingServices(IMediaService service)
        {
            this.mediaService = service;
            return this;
        }

        public Task<AVHashes> Hash() => Task.Run(() =>
        {
            var source = this.track;
            if (source == null)
            {
                if (this.mediaService == null)
                {
                    throw new InvalidOperationException("A media service is needed to fingerprint a file, call UsingServices");
                }

                source = this.mediaService.ReadTrack(this.file, this.mediaType, 0, this.configuration.GetTrackReadConfiguration());
            }

            var relativeTo = DateTime.UtcNow;
            var stopwatch = Stopwatch.StartNew();
            // Audio hashes here come from this stub's own band-energy comparisons in
            // Fingerprinter, not from the library's pipeline of spectrogram, Haar wavelets and
            // min-hashing, so they cannot be compared with fingerprints the library makes.
            var audio = source.Audio == null ? null : Fingerprinter.HashAudio(source.Audio.Samples, this.configuration.Audio.Stride, relativeTo);
            double audioTime = stopwatch.Elapsed.TotalMilliseconds;
            var video = source.Video == null ? null : Fingerprinter.HashVideo(source.Video.Frames, this.configuration.Video, relativeTo);
            return new AVHashes(audio, video, new AVFingerprintingTime(audioTime, stopwatch.Elapsed.TotalMilliseconds - audioTime));
        });
    }

    public interface IQueryCommandBuilder
    {
        QueryCommand BuildQueryCommand();

        RealtimeQueryCommand BuildRealtimeQueryCommand();
    }

    public class QueryCommandBuilder : IQueryCommandBuilder
    {
        private readonly ILoggerFactory loggerFactory;

        public QueryCommandBuilder() : this(NullLoggerFactory.Instance)
        {
        }

        public QueryCommandBuilder(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        public static QueryCommandBuilder Instance { get; } = new QueryCommandBuilder();

        public QueryCommand BuildQueryCommand() => new QueryCommand();

        public RealtimeQueryCommand BuildRealtimeQueryCommand() => new RealtimeQueryCommand(this.loggerFactory.CreateLogger<RealtimeQueryCommand>());
    }

    public class QueryCommand
    {
        private AVQueryConfiguration configuration = new DefaultAVQueryConfiguration();
        private AVHashes hashes;
        private IModelService modelService;

        public QueryCommand From(AVHashes avHashes)
        {
            this.hashes = avHashes;
            return this;
        }

        public QueryCommand From(Hashes queryHashes) => this.From(queryHashes.MediaType == MediaType.Video ? new AVHashes(null, queryHashes) : new AVHashes(queryHashes, null));

        public QueryCommand WithQueryConfig(AVQueryConfiguration config)
        {
            this.configuration = config;
            return this;
        }

        public QueryCommand WithQueryConfig(Func<AVQueryConfiguration, AVQueryConfiguration> amend)
        {
            this.configuration = amend(this.configuration);
            return this;
        }

        public QueryCommand UsingServices(IModelService service)
        {
            this.modelService = service;
            return this;
        }

        public Task<AVQueryResult> Query() => Task.Run(() => Query(this.hashes, this.configuration, this.modelService));

        internal static AVQueryResult Query(AVHashes avHashes, AVQueryConfiguration config, IModelService service)
        {
            var (audio, video) = avHashes;
            var a = audio is { IsEmpty: false } ? QueryFingerprintService.Instance.Query(audio, config.Audio, service) : null;
            var v = video is { IsEmpty: false } ? QueryFingerprintService.Instance.Query(video, config.Video, service) : null;
            return new AVQueryResult(a, v, avHashes, new AVQueryCommandStats(a?.Stats, v?.Stats));
        }
    }

    /// <summary>
    ///  Reads each streamed file, fingerprints it relative to its capture time, queries, and reports the matches. Fingerprints that could
    ///  not be queried go to the offline storage and are queried again, oldest first, once queries succeed (also while waiting for files).
    /// </summary>
    public class RealtimeQueryCommand
    {
        private readonly ILogger logger;
        private RealtimeQueryConfiguration configuration = new RealtimeQueryConfiguration();
        private IAsyncEnumerable<StreamingFile> files;
        private Func<AVHashes, AVHashes> interceptor = hashes => hashes;
        private IModelService modelService;
        private IMediaService mediaService;

        internal RealtimeQueryCommand(ILogger logger)
        {
            this.logger = logger;
        }

        public RealtimeQueryCommand From(IAsyncEnumerable<StreamingFile> source)
        {
            this.files = source;
            return this;
        }

        public RealtimeQueryCommand WithRealtimeQueryConfig(Func<RealtimeQueryConfiguration, RealtimeQueryConfiguration> amend)
        {
            this.configuration = amend(this.configuration);
            return this;
        }

        public RealtimeQueryCommand InterceptHashes(Func<AVHashes, AVHashes> intercept)
        {
            this.interceptor = intercept;
            return this;
        }

        public RealtimeQueryCommand UsingServices(IModelService service, IMediaService media)
        {
            this.modelService = service;
            this.mediaService = media;
            return this;
        }

        /// <returns>Seconds of media fingerprinted until the source completed or the token was cancelled.</returns>
        public async Task<double> Query(CancellationToken cancellationToken)
        {
            double processed = 0;
            var enumerator = this.files.GetAsyncEnumerator(cancellationToken);
            try
            {
                var next = enumerator.MoveNextAsync().AsTask();
                while (true)
                {
                    if (!next.IsCompleted && this.configuration.OfflineStorage.Any())
                    {
                        if (this.configuration.ErrorBackoffPolicy.CanRetry)
                        {
                            await this.QueryOfflineStorage(cancellationToken);
                        }

                        var wait = this.configuration.ErrorBackoffPolicy.RemainingDelay + this.configuration.DelayStrategy.NextDelay();
                        await Task.WhenAny(next, Task.Delay(wait, cancellationToken));
                        cancellationToken.ThrowIfCancellationRequested();
                        continue;
                    }

                    if (!await next)
                    {
                        return processed;
                    }

                    processed += await this.Process(enumerator.Current, cancellationToken);
                    next = enumerator.MoveNextAsync().AsTask();
                }
            }
            catch (OperationCanceledException)
            {
                return processed;
            }
        }

        private async Task<double> Process(StreamingFile file, CancellationToken cancellationToken)
        {
            AVHashes hashes;
            try
            {
                var track = this.mediaService.ReadTrack(file.Path, file.MediaType, 0, this.configuration.QueryConfiguration.TrackReadConfiguration);
                var (audio, video) = await FingerprintCommandBuilder.Instance.BuildFingerprintCommand()
                    .From(track)
                    .WithFingerprintConfig(this.configuration.QueryConfiguration.FingerprintConfiguration)
                    .Hash();
                hashes = this.interceptor(new AVHashes(Relative(audio, file), Relative(video, file)));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                this.logger.LogError(e, "Could not fingerprint {File}", file);
                this.SafeInvoke(() => this.configuration.ErrorCallback(e, AVHashes.Empty));
                return 0;
            }

            if (this.configuration.ErrorBackoffPolicy.CanRetry && this.TryQuery(hashes))
            {
                await this.QueryOfflineStorage(cancellationToken);
            }
            else
            {
                this.configuration.OfflineStorage.Add(hashes);
            }

            return Math.Max(hashes.Audio?.DurationInSeconds ?? 0, hashes.Video?.DurationInSeconds ?? 0);
        }

        private async Task QueryOfflineStorage(CancellationToken cancellationToken)
        {
            foreach (var stored in this.configuration.OfflineStorage.ToList())
            {
                await Task.Delay(this.configuration.DelayStrategy.NextDelay(), cancellationToken);
                if (!this.TryQuery(stored))
                {
                    return;
                }

                this.configuration.OfflineStorage.Remove(stored);
            }
        }

        private bool TryQuery(AVHashes hashes)
        {
            AVQueryResult result;
            try
            {
                result = QueryCommand.Query(hashes, this.configuration.QueryConfiguration, this.modelService);
                this.configuration.ErrorBackoffPolicy.Success();
            }
            catch (Exception e)
            {
                this.logger.LogWarning(e, "Query of {Hashes} failed, keeping the fingerprints offline", hashes);
                this.configuration.ErrorBackoffPolicy.Failure();
                this.SafeInvoke(() => this.configuration.ErrorCallback(e, hashes));
                return false;
            }

            var entries = result.ResultEntries.Where(entry => this.configuration.ResultEntryFilter.Pass(entry, CanContinue(entry)) || this.configuration.OngoingResultEntryFilter.Pass(entry, CanContinue(entry))).ToList();
            if (entries.Any())
            {
                var audio = entries.Where(e => e.Audio != null).Select(e => e.Audio).ToList();
                var video = entries.Where(e => e.Video != null).Select(e => e.Video).ToList();
                this.SafeInvoke(() => this.configuration.SuccessCallback(new AVQueryResult(
                    audio.Any() ? new QueryResult(audio, result.Audio.QueryHashes, result.Audio.Stats) : null,
                    video.Any() ? new QueryResult(video, result.Video.QueryHashes, result.Video.Stats) : null,
                    hashes,
                    result.QueryCommandStats)));
            }

            return true;
        }

        private void SafeInvoke(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception e)
            {
                this.logger.LogError(e, "Real-time query callback failed");
            }
        }

        private static bool CanContinue(AVResultEntry entry) =>
            new[] { entry.Audio, entry.Video }.Any(e => e != null && e.QueryLength - e.Coverage.QueryMatchEndsAt <= e.Coverage.PermittedGap);

        private static Hashes Relative(Hashes hashes, StreamingFile file) => hashes?.WithRelativeTo(file.RelativeTo).WithStreamId(file.StreamId).WithOrigin(file.Path);
    }
}
