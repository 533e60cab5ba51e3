namespace SoundFingerprinting.Alsavio.AudioVideo.Data
{
    /// <summary>
    /// Retrieves frames of interest from a video file through FFmpeg, driven by the edge search
    /// config.
    /// </summary>
    public interface IFFmpegFramesRetriever
    {
        /// <summary>
        ///  Gets the black frames and the scene change frames of a video file.
        /// </summary>
        RetrievedFrames GetBlackFramesAndSceneChanges(string file, EdgeSearchConfig edgeSearchConfig);
    }
}
