/*
 * Synthesises speech with espeak-ng, transcribes it with WhisperTranscriptionService, and checks
 * that each output line has ordered timestamps within the audio's length and that the text holds a
 * spoken word.
 */
namespace SoundFingerprinting.Alsavio.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    using Microsoft.Extensions.Logging.Abstractions;

    using SoundFingerprinting.Alsavio.AudioVideo.Data;
    using SoundFingerprinting.Alsavio.STT;
    using SoundFingerprinting.Data;

    using Xunit;

    public class TranscriptionTests
    {
        [Fact]
        public void SpokenFileGivesTimedLinesWithItsWords()
        {
            // Programs in the stubs folder now shadow same-named ones later on PATH for the rest
            // of the process.
            Environment.SetEnvironmentVariable("PATH", StubsFolder() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var file = Media.File(".wav");
            using (var espeak = Process.Start("espeak-ng", $"-s 110 -w \"{file}\" \"one two three four five. six seven eight nine ten\""))
            {
                // The WAV must be complete before transcription reads it.
                espeak.WaitForExit();
            }

            var lines = new WhisperTranscriptionService("base").TranscribeAudio(file).Split('\n');

            var timed = lines.Select(line => Regex.Match(line, WhisperTranscriptionService.RegexPattern)).ToList();
            Assert.All(timed, match => Assert.True(match.Success));
            // Groups 1 and 2 parse as mm:ss.fff, so "00:02.340" gives 2.34 seconds.
            var times = timed.SelectMany(match => new[] { match.Groups[1].Value, match.Groups[2].Value }).Select(t => TimeSpan.ParseExact(t, @"mm\:ss\.fff", null).TotalSeconds).ToList();
            // Equality with the sorted copy means times never decrease, even across lines.
            Assert.Equal(times.OrderBy(t => t), times);
            Assert.InRange(times.Last(), 1, new FFmpegDataService(NullLoggerFactory.Instance).ReadTrack(file, MediaType.Audio, 0, new AVTrackReadConfiguration()).Audio.Samples.Duration);
            Assert.Contains("three", timed.SelectMany(match => match.Groups[3].Value.Split(' ')));
        }

        /// <summary>
        /// CallerFilePath locates the folder from the source location, not the working directory.
        /// </summary>
        private static string StubsFolder([CallerFilePath] string path = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), "..", "..", "stubs"));
    }
}
