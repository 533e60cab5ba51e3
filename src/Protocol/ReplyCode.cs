/*
 * Status code of a reply: 0 means success and 1 means error.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    public enum ReplyCode
    {
        Ok = 0,
        Error = 1
    }
}
