/*
 * Names files by capture time and exposes a glob for matching those names.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Offline.Storage.Persistent
{
    using System;

    internal interface IFileNamingStrategy
    {
        string Glob { get; }

        string GetFileName(DateTime captureTime);
    }
}
