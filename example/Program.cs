// Fingerprints a media file, inserts it on an Alsavio server and queries a 10 s clip of it from 5 s on.
// Usage: dotnet run --project example -- <media file> [port of the server on 127.0.0.1, default 3399]
namespace Example
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging.Abstractions;

    using SoundFingerprinting.Alsavio;
    using SoundFingerprinting.Alsavio.AudioVideo.Data;
    using SoundFingerprinting.Alsavio.AudioVideo.Query;
    using SoundFingerprinting.Audio;
    using SoundFingerprinting.Builder;
    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.Data;

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // With no argument, args[0] throws IndexOutOfRangeException, and a port that is not a
            // number makes int.Parse throw FormatException.
            string file = args[0];
            int port = args.Length > 1 ? int.Parse(args[1]) : 3399;
            var samples = new FFmpegDataService(NullLoggerFactory.Instance).ReadTrack(file, MediaType.Audio, 0, new AVTrackReadConfiguration()).Audio.Samples;
            var hashes = await FingerprintCommandBuilder.Instance.BuildFingerprintCommand().From(samples).Hash();

            // The using declaration disposes the service only when Main returns, so the service
            // stays open for both the insert and the later query.
            using var modelService = new AlsavioModelService(new[] { new AlsavioServerAddress("127.0.0.1", port) });
            // The file name with its extension becomes the track id, which the match lines below
            // print as TrackId.
            modelService.Insert(new TrackInfo(Path.GetFileName(file), Path.GetFileNameWithoutExtension(file), "Example", null, MediaType.Audio), hashes);
            Console.WriteLine($"Inserted {Path.GetFileName(file)}: {hashes.Audio.Count} fingerprints of {hashes.Audio.DurationInSeconds:0.00} s");

            int rate = samples.SampleRate;
            // Sample counts scale with the rate: at 5512 Hz this skips 27,560 samples and takes
            // 55,120. A file shorter than 15 s gives a shorter clip, and a file of 5 s or less
            // gives an empty one.
            var clip = new AudioSamples(samples.Samples.Skip(5 * rate).Take(10 * rate).ToArray(), "clip", rate);
            var clipHashes = await FingerprintCommandBuilder.Instance.BuildFingerprintCommand().From(clip).Hash();
            var result = new AVQueryFingerprintService(modelService, new DefaultAVQueryConfiguration()).Query(clipHashes.Audio);
            foreach (var entry in result.ResultEntries)
            {
                // Because the clip was cut at 5 s, a match on the inserted track should pair clip
                // time t with a track time of about t + 5.
                Console.WriteLine($"Match: track {entry.TrackId}, clip {entry.QueryMatchStartsAt:0.00} s = track {entry.TrackMatchStartsAt:0.00} s, {entry.QueryCoverageWithPermittedGapsLength:0.00} of {entry.QueryLength:0.00} s of the clip covered");
            }

            if (!result.ContainsMatches)
            {
                Console.WriteLine("No match");
            }
        }
    }
}
