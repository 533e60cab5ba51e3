/*
 * Rebuilds the hashes of a completed stream match from the stream's recorded media files. Files in
 * a subfolder named after the stream ID are keyed by their start time. The resolver picks every
 * file that overlaps the match window and reads each one as audio and video. It cuts the tracks to
 * the window, joining them when the window spans several files. It then fingerprints the result
 * with the configured settings and re-bases the audio and video hashes on the match start.
 */
namespace SoundFingerprinting.Alsavio.Duplicates
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using SoundFingerprinting.Builder;
    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.Content;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Alsavio.AudioVideo.Data;

    /// <summary>
    ///   Match resolver that searches for original fingerprints from persisted file storage
    /// </summary>
    public class AVMatchResolverFromStaticFiles : IAVMatchResolver
    {
        private readonly AVFingerprintConfiguration config;

        private readonly string folder;

        private readonly IFilesProvider filesProvider;

        private readonly IAVDataService dataService;

        internal AVMatchResolverFromStaticFiles(
            string folder, IFilesProvider filesProvider, IAVDataService dataService, AVFingerprintConfiguration config)
        {
            this.folder = folder;
            this.filesProvider = filesProvider;
            this.dataService = dataService;
            this.config = config;
        }

        /// <summary>
        ///   Resolve original hashes of the match
        /// </summary>
        /// <param name="match">Stream ID match from which fingerprints should be extracted</param>
        /// <param name="mediaType">Media type</param>
        /// <returns>(AudioHashes, VideoHashes)</returns>
        public async Task<AVHashes> Resolve(CompletedStreamMatch match, MediaType mediaType)
        {
            if (match == null)
            {
                throw new ArgumentNullException(nameof(match));
            }

            // The provider's map goes from each file's start time to its path.
            IDictionary<DateTime, string> streamFiles = this.filesProvider.GetFiles(Path.Combine(this.folder, match.StreamId));
            // Returns keys in time order, and the first key is the file that contains the match
            // start.
            List<DateTime> spreadAcrossFiles = GetFileKeysToReadFrom(match.Start, match.End, streamFiles);

            AVTrack track = this.ReadTracks(match.Start, match.Length.TotalSeconds, streamFiles, spreadAcrossFiles);

            // Both audio and video are fingerprinted from the cut track with this resolver's
            // configuration.
            var (audio, video) = await FingerprintCommandBuilder.Instance.BuildFingerprintCommand()
                .From(track)
                .WithFingerprintConfig(this.config)
                .Hash();

            // The null-conditional keeps a missing audio or video result as null in the returned
            // AVHashes instead of throwing.
            var audioHashes = audio?.WithRelativeTo(match.Start);
            var videoHashes = video?.WithRelativeTo(match.Start);
            return new AVHashes(audioHashes, videoHashes);
        }

        private AVTrack ReadTracks(
            DateTime regionStart,
            double length,
            IDictionary<DateTime, string> streamFiles,
            IReadOnlyList<DateTime> spreadAcrossFiles)
        {
            // The window lies inside a single file, so no concatenation is needed.
            if (spreadAcrossFiles.Count == 1)
            {
                // merging files not required -- match reads from only one file
                return this.GetSamplesFromOneFile(regionStart, length, streamFiles, spreadAcrossFiles);
            }

            // The length in seconds becomes an absolute end time for trimming the last file.
            return this.GetSamplesFromCombinedFiles(regionStart, regionStart.AddSeconds(length), streamFiles, spreadAcrossFiles);
        }

        private AVTrack GetSamplesFromCombinedFiles(
            DateTime regionStart,
            DateTime regionEnd,
            IDictionary<DateTime, string> streamFiles,
            IReadOnlyList<DateTime> spreadAcrossFiles)
        {
            List<AVTrack> toConcat = new List<AVTrack>();
            for (int i = 0; i < spreadAcrossFiles.Count; i++)
            {
                var file = streamFiles[spreadAcrossFiles[i]];
                // Each file is read whole, from offset 0, as audio and video, and then trimmed
                // below.
                var track = this.dataService.ReadTrack(file, MediaType.AudioVideo, 0d, this.config.GetTrackReadConfiguration());
                if (i == 0)
                {
                    // The first file is cut from the window start. For example, a file starting at
                    // 10:00:00 with the window starting at 10:00:30 gives Tail(30).
                    var trackStartSeconds = regionStart.Subtract(spreadAcrossFiles[i]).TotalSeconds;
                    toConcat.Add(track.Tail(trackStartSeconds));
                }
                else if (i == spreadAcrossFiles.Count - 1)
                {
                    // The last file is kept up to the window end. For example, a file starting at
                    // 10:05:00 with the window ending at 10:05:12 gives Head(12).
                    var trackEndSeconds = regionEnd.Subtract(spreadAcrossFiles[i]).TotalSeconds;
                    toConcat.Add(track.Head(trackEndSeconds));
                }
                else
                {
                    // Files strictly between the first and the last are fully covered, so they are
                    // added untrimmed.
                    toConcat.Add(track);
                }
            }

            return AVTrack.Concat(toConcat);
        }

        private AVTrack GetSamplesFromOneFile(
            DateTime regionStart, double length, IDictionary<DateTime, string> streamFiles, IReadOnlyList<DateTime> spreadAcrossFiles)
        {
            // This is the window start's offset inside the file; SubTrack then takes length
            // seconds from there.
            var trackStartSeconds = regionStart.Subtract(spreadAcrossFiles[0]).TotalSeconds;
            var file = streamFiles[spreadAcrossFiles[0]];
            return this.dataService.ReadTrack(file, MediaType.AudioVideo, 0d, this.config.GetTrackReadConfiguration()).SubTrack(trackStartSeconds, length);
        }

        private static List<DateTime> GetFileKeysToReadFrom(DateTime regionStart, DateTime regionEnd, IDictionary<DateTime, string> streamFiles)
        {
            var keysSorted = streamFiles.Keys
                .OrderBy(entry => entry)
                .ToList();
            // Last throws InvalidOperationException when no file starts at or before the window
            // start.
            var lastKeyStart = keysSorted.Last(startTime => startTime <= regionStart);

            // These are files starting strictly after the window start, up to and including its
            // end. A file starting exactly at the end is still included and yields an empty Head.
            var otherKeysToConcat = keysSorted
                .SkipWhile(entry => entry <= regionStart)
                .Where(entry => entry <= regionEnd);

            var readFromKeys = new List<DateTime> { lastKeyStart };
            readFromKeys.AddRange(otherKeysToConcat);
            return readFromKeys;
        }
    }
}
