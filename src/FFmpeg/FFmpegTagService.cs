/*
 * Reads container metadata tags through the FFmpeg libraries and writes tags by running the ffmpeg
 * tool. Reading opens the file with OpenInputFile, looks keys up in the format context's metadata
 * dictionary with GetTagByKey, and closes the context before returning. Writing rewrites the file
 * into a temp copy that carries the new tags, then swaps that copy in place of the original.
 */
namespace SoundFingerprinting.Alsavio.FFmpeg
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;

    using global::FFmpeg.AutoGen.Abstractions;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Audio;
    using SoundFingerprinting.Alsavio.FFmpeg.Common;

    public unsafe class FFmpegTagService : ITagService
    {
        private readonly ILogger<FFmpegTagService> logger;

        public FFmpegTagService(ILoggerFactory loggerFactory)
        {
            FFmpegLibrary.Load(loggerFactory);
            logger = loggerFactory.CreateLogger<FFmpegTagService>();
        }

        /// <summary>
        /// Errors opening the file propagate as FFmpegException, and each missing tag becomes an
        /// empty string. Keys are matched without regard to case, so "Album" also finds "album".
        /// </summary>
        public TagInfo GetTagInfo(string pathToAudioFile)
        {
            var context = OpenInputFile(pathToAudioFile);

            var metadata = context->metadata;

            var tagInfo = new TagInfo
            {
                Album = GetTagByKey(metadata, "Album") ?? "",
                Artist = GetTagByKey(metadata, "Artist") ?? "",
                Title = GetTagByKey(metadata, "Title") ?? "",
                AlbumArtist = GetTagByKey(metadata, "album_artist") ?? "",
                Genre = GetTagByKey(metadata, "Genre") ?? "",
                Composer = GetTagByKey(metadata, "Composer") ?? "",
                ISRC = GetTagByKey(metadata, "ISRC") ?? ""
            };

            ffmpeg.avformat_close_input(&context);

            return tagInfo;
        }

        /// <summary>
        /// Returns false when the file can't be opened (this is logged, not thrown) or when the tag
        /// is missing or empty; value may then be null or empty.
        /// </summary>
        public bool TryGetTagByKey(string pathToAudioFile, string key, out string value)
        {
            value = null;

            AVFormatContext* context;

            try
            {
                context = OpenInputFile(pathToAudioFile);
            }
            catch (FFmpegException ex)
            {
                logger.LogWarning(ex, "Failed to open file {Path}", pathToAudioFile);
                return false;
            }

            var metadata = context->metadata;

            value = GetTagByKey(metadata, key);

            var found = !string.IsNullOrEmpty(value);

            ffmpeg.avformat_close_input(&context);

            return found;
        }

        /// <summary>
        /// Streams are copied without re-encoding into a randomly named temp file with the same
        /// extension, and each pair is passed as -metadata "key=value". The original is replaced
        /// only if ffmpeg exited with 0 and produced that file. Any exception is logged and not
        /// rethrown.
        /// </summary>
        public void SetTagByKey(string pathToMediaFile, IEnumerable<KeyValuePair<string, string>> tags)
        {
            try
            {
                var extension = Path.GetExtension(Path.GetFileName(pathToMediaFile));
                var filename = Path.ChangeExtension(Path.GetRandomFileName(), extension);
                var pathToTempFile = Path.Combine(Path.GetTempPath(), filename);

                var metadata = string.Join(" ", tags.Select(kv => $"-metadata {Encoder.QuoteArgument(kv.Key + "=" + kv.Value)}"));

                using var process = new Process();

                process.StartInfo = new ProcessStartInfo(
                    "ffmpeg",
                    $"-v warning -i {Encoder.QuoteArgument(pathToMediaFile)} {metadata} -movflags use_metadata_tags -c copy {Encoder.QuoteArgument(pathToTempFile)}");
                process.Start();
                process.WaitForExit();

                if (process.ExitCode == 0 && File.Exists(pathToTempFile))
                {
                    // The original is deleted before the move because File.Move without overwrite
                    // fails when the target exists.
                    File.Delete(pathToMediaFile);
                    File.Move(pathToTempFile, pathToMediaFile);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error setting meta tags for file {Path}", pathToMediaFile);
            }
        }

        private AVFormatContext* OpenInputFile(string file)
        {
            var context = ffmpeg.avformat_alloc_context();

            // Points the interrupt callback's opaque field at the context itself; no callback
            // function is set.
            context->interrupt_callback = new AVIOInterruptCB
            {
                opaque = context
            };

            ffmpeg.avformat_open_input(&context, file, null, null).ThrowExceptionIfError();

            // Probes the streams. Its result isn't checked, so a probe failure still lets tags be
            // read.
            ffmpeg.avformat_find_stream_info(context, null);

            return context;
        }

        private string GetTagByKey(AVDictionary* metadata, string tagKey)
        {
            var dictionaryEntry = ffmpeg.av_dict_get(metadata, tagKey, null, 0);
            string tagValue = null;

            if (dictionaryEntry != null && dictionaryEntry->value != null)
            {
                // Values are decoded as UTF-8. A missing key or value gives null.
                tagValue = Marshal.PtrToStringUTF8((IntPtr)dictionaryEntry->value);
            }

            return tagValue;
        }
    }
}
