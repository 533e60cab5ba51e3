/*
 * Skips the payload bytes left unread after a stream's header and payload have been partly
 * consumed, so the stream ends up positioned past the whole record. Both overloads use the same
 * arithmetic and loop, one asynchronous with cancellation and one blocking. The leftover bytes are
 * read into a small scratch buffer and thrown away, with log lines before and after.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using NLog;

    internal static class Drainer
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Upper bound on the scratch buffer, so large leftovers are read in chunks rather than
        /// allocated at once.
        /// </summary>
        private const int DrainBufferSize = 4096;

        public static async Task Drain(Stream stream, long headerSize, uint payloadLength, long headerAndPayload, StreamType streamType, CancellationToken cancellationToken)
        {
            // Payload bytes already consumed: the total position reached minus the header part.
            int lengthDifference = (int)(headerAndPayload - headerSize);
            // Example: headerSize 8, headerAndPayload 108, payloadLength 150 gives 100 consumed
            // and 50 remaining; zero or negative skips draining.
            int remainingBytes = (int)(payloadLength - lengthDifference);
            if (remainingBytes > 0)
            {
                Logger.Info($"Detected {remainingBytes} bytes of compression artifacts at the end of {streamType}");
                // Sized to the leftover when smaller, so 50 remaining allocates 50 bytes, while
                // 10000 allocates 4096 and loops three times.
                byte[] tail = new byte[Math.Min(remainingBytes, DrainBufferSize)];

                int read = 0;
                while (read < remainingBytes)
                {
                    int chunk = await stream.ReadAsync(tail, 0, Math.Min(tail.Length, remainingBytes - read), cancellationToken).ConfigureAwait(false);
                    // A zero read means the stream ended early; the loop stops and the log reports
                    // only what was actually read.
                    if (chunk == 0)
                    {
                        break;
                    }

                    read += chunk;
                }

                Logger.Info($"Discarded {read} bytes of compression artifacts from the end of {streamType}");
            }
        }

        /// <summary>
        /// Blocking counterpart of the async overload, with identical arithmetic and loop.
        /// </summary>
        public static void Drain(Stream stream, long headerSize, uint payloadLength, long headerAndPayload, StreamType streamType)
        {
            int lengthDifference = (int)(headerAndPayload - headerSize);
            int remainingBytes = (int)(payloadLength - lengthDifference);
            if (remainingBytes > 0)
            {
                Logger.Info($"Detected {remainingBytes} bytes of compression artifacts at the end of {streamType}");
                byte[] tail = new byte[Math.Min(remainingBytes, DrainBufferSize)];

                int read = 0;
                while (read < remainingBytes)
                {
                    int chunk = stream.Read(tail, 0, Math.Min(tail.Length, remainingBytes - read));
                    if (chunk == 0)
                    {
                        break;
                    }

                    read += chunk;
                }

                Logger.Info($"Discarded {read} bytes of compression artifacts from the end of {streamType}");
            }
        }
    }
}
