/*
 * Exception that carries a message and, optionally, the inner exception that caused it, with no
 * state of its own.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    using System;

    public class SoundFingerprintingAlsavioException : Exception
    {
        public SoundFingerprintingAlsavioException(string message)
            : base(message)
        {
        }

        public SoundFingerprintingAlsavioException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
