/*
 * Creates test media files by running the ffmpeg command line, writing them into one temporary
 * folder per process that is deleted when the process exits.
 */
namespace SoundFingerprinting.Alsavio.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    ///  Makes media files for the tests with the ffmpeg command, in a folder removed when the test run ends.
    /// </summary>
    internal static class Media
    {
        /// <summary>
        /// The process id in the folder name keeps concurrent test runs apart.
        /// </summary>
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alsavio-media-" + Environment.ProcessId)).FullName;

        /// <summary>
        /// Deletes the folder recursively, along with every file made in it.
        /// </summary>
        static Media() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Folder, true);

        /// <summary>
        /// Only returns a path; nothing is created.
        /// </summary>
        public static string File(string extension) => Path.Combine(Folder, Path.GetRandomFileName() + extension);

        public static string Make(string extension, string arguments)
        {
            string path = File(extension);
            // -y overwrites existing files and -v error limits output to errors; stderr is read to
            // the end before the wait, so a full pipe cannot stall ffmpeg.
            using var process = Process.Start(new ProcessStartInfo("ffmpeg", $"-y -v error {arguments} \"{path}\"") { RedirectStandardError = true });
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"ffmpeg {arguments}: {error}");
            }

            return path;
        }

        /// <summary>
        /// Writes a stereo sine at 44100 Hz, so any reader has to downmix and resample it.
        /// </summary>
        public static string Sine(int seconds, string extension = ".wav", int frequency = 440) =>
            Make(extension, $"-f lavfi -i sine=frequency={frequency}:sample_rate=44100:duration={seconds} -ac 2");
    }
}
