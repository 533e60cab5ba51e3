/*
 * Builds the per-stream stages of a video processing chain and wires them together through events.
 * Each method takes the upstream stage of every stream and creates one component per stream. It
 * subscribes that component's Consume or Collect to the upstream Consumed event, or to a decoder's
 * Decoded event. It returns the new components in the same order, so the next call can build on
 * them. Streams are matched by position, and methods that zip consumers with formats or trackers
 * stop at the shorter sequence. ToList runs the subscriptions at once; left lazy, they would
 * happen only on enumeration, and again on every enumeration.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Data
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using global::FFmpeg.AutoGen.Abstractions;
    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Configuration.Frames;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Alsavio.AudioVideo.Data.Collectors;
    using SoundFingerprinting.Alsavio.FFmpeg.Common;
    using SoundFingerprinting.Alsavio.FFmpeg.Video;

    /// <summary>
    ///  Factory to create video processing components.
    /// </summary>
    internal unsafe class VideoComponentsFactory
    {
        private readonly ILoggerFactory loggerFactory;

        public VideoComponentsFactory(ILoggerFactory loggerFactory) => this.loggerFactory = loggerFactory;

        /// <summary>
        /// Puts one fps filter after each decoder, using that decoder's format; a frameRate of 25
        /// gives the filter text "fps=fps=25".
        /// </summary>
        public List<VideoFilter> CreateVideoFpsFilters(IEnumerable<VideoDecoder> decoders, int frameRate)
        {
            return decoders
                .Select(decoder =>
                {
                    VideoFilter fpsFilter = new(
                        $"fps=fps={frameRate}",
                        decoder.Format,
                        loggerFactory);
                    // The lambda captures fpsFilter, so every frame the decoder raises is pushed
                    // into the filter for as long as the subscription exists.
                    decoder.Decoded += (_, e) => fpsFilter.Consume(e.Frame);

                    return fpsFilter;
                })
                .ToList();
        }

        /// <summary>
        /// Gives each stream its own tracker, fed by the same frames that reach its consumer. The
        /// list is later zipped with consumers in CreateVideoCollectors, so its order must match
        /// theirs.
        /// </summary>
        public List<FrameTimestampTracker> CreateFrameTimestampTrackers(
            IEnumerable<IFrameConsumer> consumers,
            int frameRate)
        {
            return consumers
                .Select(consumer =>
                {
                    FrameTimestampTracker tracker = new(frameRate, loggerFactory);
                    consumer.Consumed += (_, e) => tracker.Consume(e.Frame);

                    return tracker;
                })
                .ToList();
        }

        public List<VideoFilter> CreateVideoBlackFrameDetectors(
            IEnumerable<IFrameConsumer> consumers,
            IEnumerable<VideoFormat> formats,
            BlackFramesFilterConfiguration blackFramesConfig)
        {
            // N2 renders Amount with two decimals and group separators under the invariant
            // culture; for example, Threshold 32 and Amount 98 yield
            // "blackframe=threshold=32:amount=98.00".
            string blackframeFilter = string.Format(
                CultureInfo.InvariantCulture,
                "blackframe=threshold={0}:amount={1:N2}",
                blackFramesConfig.Threshold,
                blackFramesConfig.Amount);

            return consumers
                .Zip(formats, (consumer, format) =>
                {
                    VideoFilter blackFrameDetector = new(blackframeFilter, format, loggerFactory);
                    consumer.Consumed += (_, e) => blackFrameDetector.Consume(e.Frame);

                    return blackFrameDetector;
                })
                .ToList();
        }

        public List<VideoFilter> CreateSceneChangeFilters(
            IEnumerable<IFrameConsumer> consumers,
            IEnumerable<VideoFormat> formats,
            double sceneScoreThreshold)
        {
            // Two-decimal formatting rounds the threshold, so 0.333 becomes
            // "select='gt(scene,0.33)'".
            string sceneChangeExpression = string.Format(
                    CultureInfo.InvariantCulture,
                    "select='gt(scene,{0:N2})'",
                    sceneScoreThreshold);

            return consumers
                .Zip(formats, (consumer, format) =>
                {
                    VideoFilter sceneChangeFilter = new(sceneChangeExpression, format, loggerFactory);
                    consumer.Consumed += (_, e) => sceneChangeFilter.Consume(e.Frame);

                    return sceneChangeFilter;
                })
                .ToList();
        }

        /// <summary>
        /// Every filter created here writes into the single blackFrameCollector passed in, so black
        /// frames from all streams end up in one collection. Only Amount from the configuration is
        /// used.
        /// </summary>
        public List<BlackFrameFilter> CreateVideoBlackFrameFilters(
            IEnumerable<IFrameConsumer> consumers,
            BlackFramesFilterConfiguration configuration,
            ICollector<Frame> blackFrameCollector)
        {
            return consumers
                .Select(consumer =>
                {
                    BlackFrameFilter filter = new(
                        configuration.Amount,
                        blackFrameCollector,
                        loggerFactory);
                    consumer.Consumed += (_, e) => filter.Consume(e.Frame);

                    return filter;
                })
                .ToList();
        }

        public List<VideoFilter> CreateVideoCropDetectors(
            IEnumerable<IFrameConsumer> consumers,
            IEnumerable<VideoFormat> formats,
            Video.VideoTrackReadConfiguration configuration)
        {
            return consumers.Zip(
                    formats,
                    (consumer, format)
                        =>
                    {
                        var cropConfiguration = configuration.CroppingConfiguration;
                        string cropFilter = string.Empty;
                        // When the detector is the enum's default value, the filter text stays
                        // empty. Otherwise it is the member name in lower case, with "=" and
                        // Parameters appended when Parameters is not blank.
                        if (cropConfiguration.Detector != default(Configuration.Frames.CropDetector))
                        {
                            cropFilter = Enum.GetName(
                                              typeof(Configuration.Frames.CropDetector),
                                              cropConfiguration.Detector)
                                         ?.ToLower(CultureInfo.InvariantCulture)!;
                            if (!string.IsNullOrWhiteSpace(cropConfiguration.Parameters))
                            {
                                cropFilter += $"={cropConfiguration.Parameters}";
                            }
                        }

                        VideoFilter cropDetector = new(cropFilter, format, loggerFactory);
                        consumer.Consumed += (_, e) => cropDetector.Consume(e.Frame);

                        return cropDetector;
                    })
                .ToList();
        }

        /// <summary>
        /// The additional filter text is used unchanged for every stream.
        /// </summary>
        public List<VideoFilter> CreateAdditionalVideoFilters(
            IEnumerable<IFrameConsumer> consumers,
            List<VideoFormat> formats,
            string additionalFilters)
        {
            return consumers.Zip(
                    formats,
                    (consumer, format) =>
                        {
                            VideoFilter filters = new(additionalFilters, format, loggerFactory);
                            consumer.Consumed += (_, e) => filters.Consume(e.Frame);

                            return filters;
                        })
                .ToList();
        }

        public List<VideoCropper> CreateVideoCroppers(
            IEnumerable<IFrameConsumer> consumers,
            Video.VideoTrackReadConfiguration configuration)
        {
            return consumers
                .Select(consumer =>
                {
                    // Each cropper receives only the configured detector, not its Parameters.
                    VideoCropper cropper = new(configuration.CroppingConfiguration.Detector, loggerFactory);
                    consumer.Consumed += (_, e) => cropper.Consume(e.Frame);

                    return cropper;
                })
                .ToList();
        }

        public List<VideoConverter> CreateVideoConverters(
            IEnumerable<IFrameConsumer> consumers,
            VideoFormat outputVideoFormat) =>
            consumers
                .Select(consumer =>
                {
                    // SWS_BICUBIC selects bicubic scaling in libswscale when frames are converted
                    // to outputVideoFormat.
                    VideoConverter converter = new(outputVideoFormat, loggerFactory, ffmpeg.SWS_BICUBIC);
                    consumer.Consumed += (_, e) => converter.Consume(e.Frame);

                    return converter;
                })
                .ToList();

        /// <summary>
        /// Frame images are copied only when collectFrameImage is true; when it is false, the
        /// collected frames carry just timing and sequence numbers.
        /// </summary>
        public List<VideoFramesCollector> CreateVideoCollectors(
            IEnumerable<IFrameConsumer> consumers,
            IEnumerable<FrameTimestampTracker> frameTimestampTrackers,
            bool collectFrameImage = true) =>
            consumers.Zip(
                    frameTimestampTrackers,
                    (consumer, tracker) =>
                {
                    VideoFramesCollector collector = new(
                        tracker,
                        loggerFactory,
                        collectFrameImage);
                    consumer.Consumed += (_, e) => collector.Collect(e.Frame);

                    return collector;
                })
                .ToList();

        /// <summary>
        /// Keeps only collectors holding more than one frame, so a stream that yielded zero or one
        /// frame produces no track. Each remaining collector's frames are wrapped with the file
        /// name and frame rate.
        /// </summary>
        public static IEnumerable<Content.VideoTrack> CreateVideoTracks(
            IEnumerable<VideoFramesCollector> collectors,
            string file,
            int frameRate) =>
            collectors
                .Where(c => c.Collected.Count() > 1)
                .Select(c => new Content.VideoTrack(new Frames(c.Collected, file, frameRate)))
                .ToList();
    }
}
