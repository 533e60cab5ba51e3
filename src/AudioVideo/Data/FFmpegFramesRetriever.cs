/*
 * Scans a whole video once at a fixed 30 frames per second to find black frames and scene changes.
 * Frames pass from the frame-rate filters through black-frame detection and filtering into
 * scene-change detection. Black frames go to one collector, and frames that pass the scene-change
 * filter go to another. A single Demux call over the whole file drives the chain, after which both
 * collections are returned with the frame rate.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using Microsoft.Extensions.Logging;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Alsavio.AudioVideo.Data.Collectors;
    using SoundFingerprinting.Alsavio.FFmpeg;
    using SoundFingerprinting.Alsavio.FFmpeg.Common;
    using SoundFingerprinting.Alsavio.FFmpeg.Video;

    public class FFmpegFramesRetriever : IFFmpegFramesRetriever
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly VideoComponentsFactory factory;
        private readonly ILogger<FFmpegFramesRetriever> logger;
        /// <summary>
        /// The same rate is used for the frame-rate filters, the trackers and the returned result,
        /// so all three agree.
        /// </summary>
        private const int FrameRate = 30;

        public FFmpegFramesRetriever(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger<FFmpegFramesRetriever>();
            factory = new VideoComponentsFactory(loggerFactory);

            try
            {
                // A load failure is only logged, so construction still succeeds.
                FFmpegLibrary.Load(loggerFactory);
            }
            catch (Exception ex)
            {
                logger.LogError(
                    ex,
                    @"FFmpeg library failed to load. Read here for details on how to install FFmpeg on your machine: https://docs.example/wiki/Audio-Services");
            }
        }
        
        public RetrievedFrames GetBlackFramesAndSceneChanges(string file, EdgeSearchConfig edgeSearchConfig)
        {
            Demuxer? demuxer = null;
            List<VideoFilter> videoFpsFilters = new List<VideoFilter>();
            List<VideoFilter> videoBlackFrameDetectors = new List<VideoFilter>();
            List<VideoFilter> sceneDetectors = new List<VideoFilter>();
            
            try
            {
                demuxer = new Demuxer(file, MediaType.Video, loggerFactory, CancellationToken.None);
                var videoInputFormats = demuxer.VideoDecoders.Select(d => d.Format).ToList();
                videoFpsFilters = factory.CreateVideoFpsFilters(demuxer.VideoDecoders, FrameRate);
                var frameTrackers = factory.CreateFrameTimestampTrackers(videoFpsFilters, FrameRate);
                videoBlackFrameDetectors = factory.CreateVideoBlackFrameDetectors(frameTrackers, videoInputFormats, edgeSearchConfig.BlackFramesFilterConfiguration);
                // First throws when the file has no video stream, so a video stream is required;
                // black frames are collected only against the first stream's tracker, without
                // frame images.
                var blackFramesVideoFramesCollector = new VideoFramesCollector(frameTrackers.First(), loggerFactory, collectFrameImage: false);
                var blackFrameFilters = factory.CreateVideoBlackFrameFilters(videoBlackFrameDetectors, edgeSearchConfig.BlackFramesFilterConfiguration, blackFramesVideoFramesCollector);
                sceneDetectors = factory.CreateSceneChangeFilters(blackFrameFilters, videoInputFormats, edgeSearchConfig.SceneChangeThreshold);
                // FirstOrDefault gives null when no scene detector was built, and the return
                // statement then substitutes an empty sequence.
                var sceneChangeCollector = factory.CreateVideoCollectors(sceneDetectors, frameTrackers, collectFrameImage: false).FirstOrDefault();
                // double.MaxValue requests the whole file in one pass, so both collectors are
                // complete when this call returns.
                demuxer.Demux(double.MaxValue);
                return new RetrievedFrames(blackFramesVideoFramesCollector.Collected, sceneChangeCollector?.Collected ?? Enumerable.Empty<SoundFingerprinting.Data.Frame>(), FrameRate);
            }
            finally
            {
                // The return expression is evaluated before this block runs, so the collections
                // are read before the pipeline is disposed; disposal also happens when demuxing
                // throws.
                new IDisposable?[] { demuxer }
                    .Concat(videoFpsFilters)
                    .Concat(videoBlackFrameDetectors)
                    .Concat(sceneDetectors)
                    .Where(c => c != null)
                    .Select(c => c!)
                    .ToList().ForEach(c => c.Dispose());
            }
        }
    }
}
