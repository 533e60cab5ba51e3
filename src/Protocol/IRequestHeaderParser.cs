/*
 * Reads a RequestHeader from a stream asynchronously, stopping when the token is cancelled.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SoundFingerprinting.Alsavio.Protocol
{
    internal interface IRequestHeaderParser
    {
        Task<RequestHeader> ParseAsync(Stream stream, CancellationToken cancellationToken);
    }
}
