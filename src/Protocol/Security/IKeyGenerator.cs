/*
 * Generates byte keys of a requested length, in plain and JSON forms.
 */
namespace SoundFingerprinting.Alsavio.Protocol.Security
{
    public interface IKeyGenerator
    {
        byte[] GenerateKey(int length);

        byte[] GenerateJsonKey(int length);
    }
}
