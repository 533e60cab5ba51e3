/*
 * Reads audio and video from a file or live source through FFmpeg and turns it into AVTrack
 * objects, one for each chunk of a set number of seconds. ReadAVTrack builds a chain over the
 * demuxer's decoders. Audio is converted and then collected. Video passes through frame-rate
 * filters, timestamp trackers, black-frame detection and filtering, crop detection, additional
 * filters, cropping and conversion before it is collected. Each Demux call pushes one chunk
 * through the chain, CreateTrack packages what the collectors hold, and the collectors are cleared
 * before the next chunk. ReadTrack reads one chunk synchronously, while
 * ReadTrackFromRealtimeSource runs the same loop on a background task and passes tracks to the
 * caller through a bounded channel.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Channels;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Content;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Alsavio.AudioVideo.Data.Collectors;
    using SoundFingerprinting.Alsavio.FFmpeg;
    using SoundFingerprinting.Alsavio.FFmpeg.Audio;
    using SoundFingerprinting.Alsavio.FFmpeg.Common;
    using SoundFingerprinting.Alsavio.FFmpeg.Video;
    using SoundFingerprinting.Media;

    public class FFmpegDataService : IAVDataService
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger<FFmpegDataService> logger;
        /// <summary>
        /// Builds the video pipeline stages; one instance is created here and reused by every read.
        /// </summary>
        private readonly VideoComponentsFactory factory;

        public FFmpegDataService(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            this.logger = loggerFactory.CreateLogger<FFmpegDataService>();
            factory = new VideoComponentsFactory(loggerFactory);

            // A load failure is only logged, so construction still succeeds and any failure shows
            // up later, when a read is attempted.
            try
            {
                FFmpegLibrary.Load(loggerFactory);
            }
            catch (Exception ex)
            {
                logger.LogError(
                    ex,
                    @"FFmpeg library failed to load. Read here for details on how to install FFmpeg on your machine: https://docs.example/wiki/Audio-Services");
            }
        }

        /// <summary>
        /// Count 1 makes the loop in ReadAVTrack run once, so the track covers at most the first
        /// `seconds` of the source; ToList drains the iterator, so its finally block disposes the
        /// pipeline before First picks the single track.
        /// </summary>
        public AVTrack ReadTrack(string file, MediaType mediaType, double seconds, AVTrackReadConfiguration configuration) =>
            ReadAVTrack(file, mediaType, seconds, 1, configuration, CancellationToken.None).ToList().First();

        public async IAsyncEnumerable<AVTrack> ReadTrackFromRealtimeSource(string source, MediaType mediaType, double seconds, AVTrackReadConfiguration configuration, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Capacity 60 with Wait mode means the background reader pauses once 60 tracks are
            // queued and not yet consumed, rather than dropping tracks or growing the queue.
            var channel = Channel.CreateBounded<AVTrack>(new BoundedChannelOptions(60)
            {
                FullMode = BoundedChannelFullMode.Wait,
            });

            // the reader stops when the consumer stops iterating, not only when the caller's token is cancelled
            using var readerCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var readerToken = readerCancellation.Token;
            // ReadAVTrack is a blocking iterator, so it runs on the thread pool; count
            // int.MaxValue keeps it producing chunks until the demuxer reports the end or
            // readerToken is cancelled.
            _ = Task.Run(
                async () =>
                {
                    try
                    {
                        foreach (var track in ReadAVTrack(source, mediaType, seconds, int.MaxValue, configuration, readerToken))
                        {
                            logger.LogDebug("Read track {Track} from the source {Source}. It becomes available for the readers", track, source);
                            await channel.Writer.WriteAsync(track, readerToken);
                        }

                        channel.Writer.Complete();
                    }
                    catch (Exception ex)
                    {
                        // Completing with the exception makes the consumer's WaitToReadAsync or
                        // ReadAsync rethrow it, so a demux failure or a cancellation reaches the
                        // caller instead of staying inside the background task.
                        channel.Writer.Complete(ex);
                    }
                });

            try
            {
                // WaitToReadAsync returns false only after the writer has completed and the queue
                // is drained, which ends the enumeration normally.
                while (await channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    logger.LogDebug("Waiting for a track from source {Source} to become available", source);
                    yield return await channel.Reader.ReadAsync(cancellationToken);
                }
            }
            finally
            {
                // Runs when the consumer stops iterating, disposes the enumerator or cancels its
                // token, and tells the background reader to stop writing and dispose its pipeline.
                readerCancellation.Cancel();
            }
        }

#pragma warning disable CA1502
        private IEnumerable<AVTrack> ReadAVTrack(string source, MediaType mediaType, double seconds, int count, AVTrackReadConfiguration avTrackReadConfiguration, CancellationToken cancellationToken)
#pragma warning restore CA1502
        {
            // Frames are delivered as 32-bit float grayscale in the host byte order at the
            // configured size; on a little-endian machine, for example, GRAYF32LE is chosen.
            var videoFormat = new VideoFormat
            {
                Width = avTrackReadConfiguration.VideoConfig.Width,
                Height = avTrackReadConfiguration.VideoConfig.Height,
                PixelFormat = BitConverter.IsLittleEndian ?
                                  global::FFmpeg.AutoGen.Abstractions.AVPixelFormat.AV_PIX_FMT_GRAYF32LE :
                                  global::FFmpeg.AutoGen.Abstractions.AVPixelFormat.AV_PIX_FMT_GRAYF32BE
            };
            // Every audio stream is converted to mono float samples at the configured sample rate.
            var filterFormat = new AudioFormat(
                 avTrackReadConfiguration.AudioConfig.SampleRate,
                global::FFmpeg.AutoGen.Abstractions.AVSampleFormat.AV_SAMPLE_FMT_FLT,
                global::FFmpeg.AutoGen.Abstractions.ffmpeg.AV_CH_LAYOUT_MONO,
                1024);
            // The lists start empty, so the finally block can dispose whatever was built even when
            // a factory call throws partway through.
            List<AudioSamplesCollector> audioCollectors = new List<AudioSamplesCollector>();
            List<AudioConverter> audioConverters = new List<AudioConverter>(); 
            List<VideoFilter> videoFpsFilters = new List<VideoFilter>();
            List<FrameTimestampTracker> videoFrameTrackers = new List<FrameTimestampTracker>();
            List<VideoFilter> videoBlackFrameDetectors = new List<VideoFilter>();
            List<BlackFrameFilter> blackFrameFilters = new List<BlackFrameFilter>();
            List<VideoFilter> videoCropDetectors = new List<VideoFilter>();
            List<VideoFilter> videoAdditionalFilters = new List<VideoFilter>();
            List<VideoCropper> videoCroppers = new List<VideoCropper>();
            List<VideoConverter> videoConverters = new List<VideoConverter>();
            List<VideoFramesCollector> videoCollectors = new List<VideoFramesCollector>();
            Demuxer? demuxer = null;

            try
            {
                demuxer = new Demuxer(source, mediaType, loggerFactory, cancellationToken);
                audioConverters = AudioComponentsFactory.CreateAudioConverters(demuxer.AudioDecoders, filterFormat);
                audioCollectors = AudioComponentsFactory.CreateAudioCollectors(audioConverters);
                var videoInputFormats = demuxer.VideoDecoders.Select(d => d.Format).ToList();
                // Each factory call takes the previous stage's outputs as its input, so the order
                // of these lines is the order of the video pipeline; the frame trackers are also
                // handed to the black-frame detectors and to the collectors.
                videoFpsFilters = factory.CreateVideoFpsFilters(demuxer.VideoDecoders, avTrackReadConfiguration.VideoConfig.FrameRate);
                videoFrameTrackers = factory.CreateFrameTimestampTrackers(videoFpsFilters, avTrackReadConfiguration.VideoConfig.FrameRate);
                videoBlackFrameDetectors = factory.CreateVideoBlackFrameDetectors(videoFrameTrackers, videoInputFormats, avTrackReadConfiguration.VideoConfig.BlackFramesFilterConfiguration);
                // The frames handed to this filter's collector are not needed when reading tracks,
                // so a no-op collector drops them.
                blackFrameFilters = factory.CreateVideoBlackFrameFilters(videoBlackFrameDetectors, avTrackReadConfiguration.VideoConfig.BlackFramesFilterConfiguration, new NoOpCollector<SoundFingerprinting.Data.Frame>());
                videoCropDetectors = factory.CreateVideoCropDetectors(blackFrameFilters, videoInputFormats, avTrackReadConfiguration.VideoConfig);
                videoAdditionalFilters = factory.CreateAdditionalVideoFilters(videoCropDetectors, videoInputFormats, avTrackReadConfiguration.VideoConfig.AdditionalFilters);
                videoCroppers = factory.CreateVideoCroppers(videoAdditionalFilters, avTrackReadConfiguration.VideoConfig);
                videoConverters = factory.CreateVideoConverters(videoCroppers, videoFormat);
                videoCollectors = factory.CreateVideoCollectors(videoConverters, videoFrameTrackers, collectFrameImage: true);
                bool end = false;

                // With seconds = 10 and count = 3, for example, the loop demuxes up to three
                // 10-second chunks and stops early once Demux returns true at the end of the
                // source; the chunk that reached the end is still yielded.
                for (int i = 0; i < count && !end; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    end = demuxer.Demux(seconds);
                    yield return CreateTrack(audioCollectors, videoCollectors, source, demuxer.EstimatedDuration, avTrackReadConfiguration);
                    // Runs only when the consumer requests the next item, after it has received
                    // this track, so that the next track holds only data from the next chunk.
                    ClearCollectors(audioCollectors, videoCollectors);
                }
            }
            finally
            {
                // Disposes the demuxer and the filter and converter stages; the null filter covers
                // a Demuxer constructor that threw before assignment. This also runs when the
                // enumeration is abandoned early, because disposing an iterator executes its
                // finally block.
                new IDisposable?[] { demuxer }
                    .Concat(videoFpsFilters)
                    .Concat(audioConverters)
                    .Concat(videoBlackFrameDetectors)
                    .Concat(videoCropDetectors)
                    .Concat(videoAdditionalFilters)
                    .Concat(videoConverters)
                    .Where(c => c != null)
                    .Select(c => c!)
                    .ToList().ForEach(c => c.Dispose());
            }
        }

        private static void ClearCollectors(IEnumerable<AudioSamplesCollector> audioCollectors, IEnumerable<VideoFramesCollector> videoCollectors)
        {
            foreach (var audioCollector in audioCollectors)
            {
                audioCollector.Clear();
            }

            foreach (var videoCollector in videoCollectors)
            {
                videoCollector.Clear();
            }
        }

        /// <summary>
        /// Only one audio track and one video track are returned, and any extra streams are dropped
        /// with a warning; FirstOrDefault gives null for a side that has no tracks.
        /// </summary>
        private AVTrack CreateTrack(List<AudioSamplesCollector> audio, List<VideoFramesCollector> video, string file, double estimatedDuration, AVTrackReadConfiguration configuration)
        {
            var audioTracks = AudioComponentsFactory.CreateAudioTracks(audio, file, configuration.AudioConfig.SampleRate).ToList();
            
            if (audioTracks.Count > 1)
            {
                logger.LogWarning("{File} contains {AudioTracksCount} audio tracks. Returning the first audio track", file, audioTracks.Count);
            }

            var videoTracks = VideoComponentsFactory.CreateVideoTracks(video, file, configuration.VideoConfig.FrameRate).ToList();
            if (videoTracks.Count > 1)
            {
                logger.LogWarning("{File} contains {VideoTracksCount} video tracks. Returning the first video track", file, videoTracks.Count);
            }

            return new AVTrack(audioTracks.FirstOrDefault(), videoTracks.FirstOrDefault(), estimatedDuration);
        }
    }
}
