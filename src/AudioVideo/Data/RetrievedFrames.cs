namespace SoundFingerprinting.Alsavio.AudioVideo.Data
{
    using System.Collections.Generic;

    using SoundFingerprinting.Data;

    /// <summary>
    ///  Frames with ordered black frames and scene changes both sorted by their sequence number.
    /// </summary>
    /// <param name="BlackFrames">Sorted black frames.</param>
    /// <param name="SceneChangesFrames">Sorted scene change frames.</param>
    /// <param name="FrameRate">Frame rate of the video stream.</param>
    public record RetrievedFrames(IEnumerable<Frame> BlackFrames, IEnumerable<Frame> SceneChangesFrames, int FrameRate);
}
