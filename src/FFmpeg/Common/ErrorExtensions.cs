/*
 * Turns negative FFmpeg return codes into an FFmpegException carrying the library's message, and
 * passes zero or positive codes through so calls can be chained.
 */
using FFmpeg.AutoGen.Abstractions;
using System;
using System.Runtime.InteropServices;

namespace SoundFingerprinting.Alsavio.FFmpeg.Common
{
    internal static class ErrorExtensions
    {
        /// <summary>
        /// Raw try-again code checked alongside AVERROR(EAGAIN) when a filter sink is read.
        /// </summary>
        public const int EagainUnix = -35;

        public static unsafe string av_strerror(int error)
        {
            const int errbufSize = 1024;
            byte* errbuf = stackalloc byte[errbufSize];
            ffmpeg.av_strerror(error, errbuf, errbufSize);
            return Marshal.PtrToStringAnsi((IntPtr)errbuf);
        }

        public static int ThrowExceptionIfError(this int error)
        {
            if (error < 0)
            {
                throw new FFmpegException(av_strerror(error));
            }

            return error;
        }
    }
}
