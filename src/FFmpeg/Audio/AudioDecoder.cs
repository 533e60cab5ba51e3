/*
 * An audio stream decoder on the Decoder base; Format builds a new AudioFormat from the codec
 * context each time it is read.
 */
using FFmpeg.AutoGen.Abstractions;
using Microsoft.Extensions.Logging;

namespace SoundFingerprinting.Alsavio.FFmpeg.Audio
{
    internal class AudioDecoder : Decoder
    {
        public unsafe AudioDecoder(AVStream* stream, ILoggerFactory loggerFactory) : base(stream, loggerFactory)
        {
        }

        public unsafe AudioFormat Format => new AudioFormat(Context);
    }
}
