/*
 * Pairs a fingerprinted file's path with its audio-video fingerprints; a null fingerprint set
 * marks the file as not successfully fingerprinted.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results
{
    using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage;

    public class AVFileFingerprintedResult
    {
        public AVFileFingerprintedResult(string path, AVFingerprints avFingerprints)
        {
            Path = path;
            AvFingerprints = avFingerprints;
        }

        public string Path { get; }

        public AVFingerprints AvFingerprints { get; }

        /// <summary>
        /// Success depends only on fingerprints being present, so Path can still be set, even
        /// empty, when this is false.
        /// </summary>
        public bool IsSuccessful => AvFingerprints != null;
    }
}
