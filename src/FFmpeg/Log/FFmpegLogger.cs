/*
 * Routes FFmpeg's native log output into a logger named FFmpeg. A two-way map links logger levels
 * to FFmpeg levels. The callback formats each native line and logs it at the mapped level, and
 * Configure installs the callback and sets FFmpeg's threshold.
 */
using FFmpeg.AutoGen.Abstractions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SoundFingerprinting.Alsavio.FFmpeg.Log
{
    internal class FFmpegLogger
    {
        /// <summary>
        /// Critical maps to the bitwise OR of the fatal and panic values, so the reverse map only
        /// gains that combined key; Configure adds panic on its own.
        /// </summary>
        private static readonly IDictionary<LogLevel, int> LogLevel2FFmpeg = new SortedDictionary<LogLevel, int>
        {
            { LogLevel.Trace, ffmpeg.AV_LOG_TRACE },
            { LogLevel.Debug, ffmpeg.AV_LOG_DEBUG },
            { LogLevel.Information, ffmpeg.AV_LOG_INFO },
            { LogLevel.Warning, ffmpeg.AV_LOG_WARNING },
            { LogLevel.Error, ffmpeg.AV_LOG_ERROR },
            { LogLevel.Critical, ffmpeg.AV_LOG_FATAL | ffmpeg.AV_LOG_PANIC },
            { LogLevel.None, ffmpeg.AV_LOG_QUIET }
        };

        private static readonly IDictionary<int, LogLevel> FFmpeg2LogLevel = LogLevel2FFmpeg.ToDictionary(p => p.Value, p => p.Key);

        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable as long as this
        /// object lives.
        /// </summary>
        private readonly av_log_set_callback_callback callback;

        private readonly ILogger? logger;

        public unsafe FFmpegLogger(ILoggerFactory? loggerFactory)
        {
            logger = loggerFactory?.CreateLogger("FFmpeg");
            callback = (ptr, level, format, vl) =>
            {
                const int lineSize = 1024;
                byte* lineBuffer = stackalloc byte[lineSize];
                int printPrefix = 1;

                ffmpeg.av_log_format_line(ptr, level, format, vl, lineBuffer, lineSize, &printPrefix);
                var line = Marshal.PtrToStringAnsi((IntPtr)lineBuffer)?.TrimEnd();
                if (FFmpeg2LogLevel.ContainsKey(level))
                {
                    logger?.Log(FFmpeg2LogLevel[level], line);
                }
                else
                {
                    logger?.LogWarning($"Unmapped FFmpeg log level {level}: {line}");
                }
            };
        }

        public void Configure()
        {
            // Adds levels missing from the reverse map: verbose logs as Trace and panic as
            // Critical.
            FFmpeg2LogLevel[ffmpeg.AV_LOG_VERBOSE] = LogLevel.Trace;
            FFmpeg2LogLevel[ffmpeg.AV_LOG_PANIC] = LogLevel.Critical;
            ffmpeg.av_log_set_callback(callback);

            // we could actually only set the lowest log level
            // because every other message is logged together with the level
            foreach (var key in LogLevel2FFmpeg.Keys)
            {
                // Keys run from Trace upward in the sorted map, so the first enabled key is the
                // lowest one, and FFmpeg's level is set from it with repeat suppression. If the
                // logger is null or no level is enabled, FFmpeg's level is left as it was.
                if (logger?.IsEnabled(key) == true)
                {
                    ffmpeg.av_log_set_level(LogLevel2FFmpeg[key] | ffmpeg.AV_LOG_SKIP_REPEATED);
                    return;
                }
            }
        }
    }
}
