/*
 * Names capture files by time down to the second, so captures within the same second share one
 * file name. The names sort chronologically.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.Persistent
{
    using System;

    internal class DefaultFileNamingStrategy: IFileNamingStrategy
    {
        public string Glob => "*.fp";

        public string GetFileName(DateTime captureTime) => $"{captureTime:yyyy-MM-ddTHH-mm-ss}.fp";
    }
}
