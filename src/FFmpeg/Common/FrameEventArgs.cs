/*
 * Event data holding a raw AVFrame pointer; the class neither copies nor frees the frame.
 */
using FFmpeg.AutoGen.Abstractions;
using System;

namespace SoundFingerprinting.Alsavio.FFmpeg.Common
{
    internal sealed class FrameEventArgs : EventArgs
    {
        public unsafe FrameEventArgs(AVFrame* frame)
        {
            Frame = frame;
        }

        public unsafe AVFrame* Frame { get; private set; }
    }
}
