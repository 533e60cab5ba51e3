/*
 * Transcribes an audio file by running the external whisper command-line tool and keeping only
 * standard-output lines shaped like timestamped segments. TranscribeAudio quotes the arguments,
 * collects matching lines through the output event into a list, waits for exit, deletes the text
 * file named after the input and returns the kept lines joined by newlines.
 */
namespace SoundFingerprinting.Alsavio.STT
{
    using System.Diagnostics;
    using System.Text.RegularExpressions;
    using System.Collections.Generic;
    using System.IO;

    public class WhisperTranscriptionService : ITranscriptionService
    {
        private readonly string modelId;

        /// <summary>
        /// Matches a segment line such as "[00:01.000 --&gt; 00:04.500] Hello", capturing both
        /// timestamps and the text.
        /// </summary>
        public const string RegexPattern = @"^\s*\[(\d{2}:\d{2}\.\d{3}) --> (\d{2}:\d{2}\.\d{3})\]\s*(.*)$\n?";

        public WhisperTranscriptionService(string modelId)
        {
            this.modelId = modelId;
        }

        public string TranscribeAudio(string file)
        {
            var processInfo = new ProcessStartInfo
            {
                FileName = "whisper", // Assumes whisper is in the PATH
                Arguments = QuoteArgument(file) + " --model " + QuoteArgument(modelId) + " --fp16 False --output_format txt",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };

            using var process = new Process { StartInfo = processInfo };
            var lines = new List<string>();

            process.OutputDataReceived += (_, args) =>
            {
                if (string.IsNullOrEmpty(args.Data))
                {
                    return;
                }

                if (!Regex.IsMatch(args.Data, RegexPattern, RegexOptions.Compiled))
                {
                    return;
                }

                lines.Add(args.Data);
            };

            process.Start();
            process.BeginOutputReadLine();

            process.WaitForExit();
            // The deleted path is the input's base name plus ".txt", resolved against the current
            // working directory.
            File.Delete(Path.GetFileNameWithoutExtension(file) + ".txt");
            return string.Join("\n", lines);
        }

        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }
    }
}
