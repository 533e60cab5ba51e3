/*
 * Forwards each consumed frame to Consumed listeners and remembers the pts of the first frame it
 * sees. Later pts values can then be turned into a start time measured from that first frame.
 */
using FFmpeg.AutoGen.Abstractions;
using Microsoft.Extensions.Logging;
using System;

namespace SoundFingerprinting.Alsavio.FFmpeg.Common
{
    internal class FrameTimestampTracker : IFrameConsumer, IFrameTimestampTracker
    {
        private readonly ILogger<FrameTimestampTracker> logger;

        private readonly int frameRate;

        private long firstPts = 0;

        private bool firstPtsInitialized;

        public FrameTimestampTracker(int frameRate, ILoggerFactory loggerFactory)
        {
            this.frameRate = frameRate;
            this.logger = loggerFactory.CreateLogger<FrameTimestampTracker>();
        }

        public event EventHandler<FrameEventArgs>? Consumed;

        /// <summary>
        /// Computes the distance from the first frame's pts divided by frameRate, e.g. pts 150,
        /// first pts 50 and frameRate 25 give 4.0. Before any frame has been consumed, firstPts is
        /// 0.
        /// </summary>
        public float GetStartsAt(long pts)
        {
            return (float)(pts - firstPts) / frameRate;
        }

        public unsafe void Consume(AVFrame* frame)
        {
            logger.LogDebug("Frame timestamp tracker received frame, invoking downstream components");
            InitializeFirstPts(frame);
            Consumed?.Invoke(this, new FrameEventArgs(frame));
        }

        private unsafe void InitializeFirstPts(AVFrame* frame)
        {
            if (!firstPtsInitialized)
            {
                // Only the first frame sets the origin, so later frames never move it.
                firstPts = frame->pts;
                firstPtsInitialized = true;
            }
        }
    }
}
