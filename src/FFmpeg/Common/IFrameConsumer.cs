/*
 * Consumes FFmpeg frames and raises Consumed with frame event arguments.
 */
using FFmpeg.AutoGen.Abstractions;
using System;

namespace SoundFingerprinting.Alsavio.FFmpeg.Common
{
    internal interface IFrameConsumer
    {
        event EventHandler<FrameEventArgs> Consumed;

        unsafe void Consume(AVFrame* frame);
    }
}
