namespace SoundFingerprinting.Alsavio
{
    /// <summary>
    ///  Reason why a track must not be tagged.
    /// </summary>
    public enum DoNotTagReason
    {
        /// <summary>
        /// Zero value, so a default instance means there is no reason.
        /// </summary>
        None = 0,
        AlreadyTagged = 1
    }
}
