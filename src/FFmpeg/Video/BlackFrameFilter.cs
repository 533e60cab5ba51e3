/*
 * Splits decoded video frames by black content, using the pblack value that FFmpeg's blackframe
 * filter attaches to frame metadata. Frames whose black-pixel percentage reaches the threshold go
 * to the collector and stop there. All other frames are raised through the Consumed event to the
 * next stage.
 */
namespace SoundFingerprinting.Alsavio.FFmpeg.Video
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    using global::FFmpeg.AutoGen.Abstractions;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Data;
    using SoundFingerprinting.Alsavio.AudioVideo.Data.Collectors;
    using SoundFingerprinting.Alsavio.FFmpeg.Common;

    internal unsafe class BlackFrameFilter : IFrameConsumer
    {
        private const string MetaKey = "lavfi.blackframe.pblack";

        private readonly float minBlackPixelPercentage;

        private readonly ICollector<Frame> collector;

        private readonly ILogger<BlackFrameFilter> logger;

        public BlackFrameFilter(float minBlackPixelPercentage, ICollector<Frame> collector, ILoggerFactory loggerFactory)
        {
            this.minBlackPixelPercentage = minBlackPixelPercentage;
            this.collector = collector;
            logger = loggerFactory.CreateLogger<BlackFrameFilter>();
        }

        public event EventHandler<FrameEventArgs> Consumed;

        protected virtual void OnFiltered(AVFrame* frame)
        {
            logger.LogDebug("Frame processed invoking downstream components");
            Consumed?.Invoke(this, new FrameEventArgs(frame));
        }

        /// <summary>
        /// A frame without the key, or with a value that doesn't parse, is treated as not black and
        /// passed on. With a threshold of 98, a pblack of 98 is collected and a pblack of 97 is
        /// passed on.
        /// </summary>
        public void Consume(AVFrame* frame)
        {
            var metadata = ConvertMetadata(frame->metadata);
            if (metadata.TryGetValue(MetaKey, out var value) &&
                float.TryParse(value, out var percentage) &&
                percentage >= minBlackPixelPercentage)
            {
                logger.LogDebug("Black frame detected, skipping...");
                collector.Collect(frame);
                return;
            }

            OnFiltered(frame);
        }

        private static IReadOnlyDictionary<string, string> ConvertMetadata(AVDictionary* metadata)
        {
            AVDictionaryEntry* entry = null;
            var result = new Dictionary<string, string>();

            // An empty key with AV_DICT_IGNORE_SUFFIX matches every entry, and passing the
            // previous entry continues after it, so this walks the whole dictionary. Add throws if
            // a key repeats.
            while ((entry = ffmpeg.av_dict_get(metadata, string.Empty, entry, ffmpeg.AV_DICT_IGNORE_SUFFIX)) != null)
            {
                var key = Marshal.PtrToStringAnsi((IntPtr)entry->key);
                var value = Marshal.PtrToStringAnsi((IntPtr)entry->value);

                result.Add(key!, value!);
            }

            return result;
        }
    }
}
