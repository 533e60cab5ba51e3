/*
 * Loads the native FFmpeg libraries and routes FFmpeg logging to the logger factory exactly once
 * per process, for whichever class calls Load first.
 */
namespace SoundFingerprinting.Alsavio.FFmpeg
{
    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Alsavio.FFmpeg.Log;
    using SoundFingerprinting.Alsavio.FFmpeg.Loader;

    internal static class FFmpegLibrary
    {
        private static readonly object Lock = new object();

        private static bool initialized;

        private static FFmpegLogger ffmpegLogger;

        public static void Load(ILoggerFactory loggerFactory)
        {
            // This is the fast path without the lock. The check is repeated inside the lock so two
            // threads racing here load only once. Logger factories passed on later calls are
            // ignored.
            if (initialized)
            {
                return;
            }

            lock (Lock)
            {
                if (initialized)
                {
                    return;
                }

                FFmpegLoader.Create(loggerFactory).Load();

                ffmpegLogger = new FFmpegLogger(loggerFactory);
                ffmpegLogger.Configure();

                initialized = true;
            }
        }
    }
}
