/*
 * Supplies a TcpClient for a given host name and port.
 */
using System.Net.Sockets;

namespace SoundFingerprinting.Alsavio.Protocol
{
    internal interface ITcpClientFactory
    {
        TcpClient GetTcpClient(string hostname, int port);
    }
}
