/*
 * Turns each native FFmpeg video frame it receives into a managed Frame and keeps them in arrival
 * order. Each Frame carries optional pixel data, a start time from the timestamp tracker and a
 * running sequence number. Collect is driven by a frame consumer's events, and Collected returns
 * the current list.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Data.Collectors
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    using global::FFmpeg.AutoGen.Abstractions;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Data;
    using SoundFingerprinting.Alsavio.FFmpeg.Common;

    /// <summary>
    ///  Allows collecting video frames from FFmpeg <see cref="AVFrame"/>.
    /// </summary>
    internal class VideoFramesCollector : ICollector<Frame>
    {
        private readonly IFrameTimestampTracker frameTimestampTracker;

        private readonly bool collectFrameImage;

        private readonly ILogger<VideoFramesCollector> logger;

        private List<Frame> frames = new List<Frame>();

        /// <summary>
        /// Counts collected frames. Clear does not reset it and skipped null frames do not advance
        /// it, so numbers keep rising across clears.
        /// </summary>
        private uint sequenceNumber;

        public VideoFramesCollector(
            IFrameTimestampTracker frameTimestampTracker,
            ILoggerFactory loggerFactory,
            bool collectFrameImage = true)
        {
            this.frameTimestampTracker = frameTimestampTracker;
            this.collectFrameImage = collectFrameImage;
            this.logger = loggerFactory.CreateLogger<VideoFramesCollector>();
        }

        public unsafe void Collect(AVFrame* frame)
        {
            if ((nint)frame == IntPtr.Zero)
            {
                logger.LogDebug("Frame is null, skipping it's collection");
                return; // last chunk receives null as a signal message that processing is completed
            }

            float[] imageData = Array.Empty<float>();
            ushort imageHeight = 0;
            ushort imageWidth = 0;
            if (collectFrameImage)
            {
                imageHeight = (ushort)(*frame).height;
                imageWidth = (ushort)(*frame).width;
                // One float per pixel is read from plane 0, so a 64×36 frame copies 2304 values.
                // With image collection off, the Frame keeps an empty array and a 0×0 size but
                // still gets a timestamp and a number.
                imageData = new float[imageHeight * imageWidth];
                
                Marshal.Copy((nint)(*frame).data[0], imageData, 0, imageData.Length);
            }

            float startsAt = this.frameTimestampTracker.GetStartsAt((*frame).pts);

            var collectedFrame = new Frame(imageData, imageHeight, imageWidth, startsAt, this.sequenceNumber++);
            this.frames.Add(collectedFrame);
            logger.LogDebug("Collected frame {Frame}", collectedFrame);
        }

        public IEnumerable<Frame> Collected => this.frames;

        public void Clear() => frames = new List<Frame>();
    }
}
