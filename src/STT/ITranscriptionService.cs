namespace SoundFingerprinting.Alsavio.STT
{
    /// <summary>
    ///  Transcribes speech of a media file.
    /// </summary>
    public interface ITranscriptionService
    {
        /// <summary>
        /// Takes a media file path and returns the transcript text.
        /// </summary>
        string TranscribeAudio(string file);
    }
}
