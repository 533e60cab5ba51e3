/*
 * Wraps one TCP client and a request/reply protocol as a single server connection, tied to the
 * server address it was opened for and stamped with its UTC creation time. Each RequestReply call
 * hands the client's network stream to the protocol. Any failure disposes the connection before
 * rethrowing, so a connection that has failed once reports not connected and refuses later
 * requests.
 */
namespace SoundFingerprinting.Alsavio
{
    using System;
    using System.Net.Sockets;

    using SoundFingerprinting.Alsavio.Protocol;

    internal sealed class AlsavioClientConnection : IAlsavioClientConnection
    {
        private readonly IClientProtocol protocol;

        private readonly TcpClient tcpClient;

        private bool disposed;

        public AlsavioClientConnection(AlsavioServerAddress address, TcpClient tcpClient, IClientProtocol protocol)
        {
            Address = address;
            this.tcpClient = tcpClient;
            this.protocol = protocol;
            // Connections built here always report themselves as not pooled.
            IsPooled = false;
            Created = DateTime.UtcNow;
        }

        public bool Connected => !disposed && tcpClient.Connected;

        public AlsavioServerAddress Address { get; }

        public bool IsPooled { get; }

        public DateTime Created { get; }

        public TReply RequestReply<TRequest, TReply>(TRequest payload, OperationCode operation)
        {
            ThrowIfDisposed();

            try
            {
                return protocol.RequestReply<TRequest, TReply>(tcpClient.GetStream(), payload, operation);
            }
            catch (Exception)
            {
                // Disposing before rethrowing leaves no half-used stream open for another request,
                // and Connected becomes false.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // Repeated Dispose or Close calls dispose the TCP client only once.
            if (!disposed)
            {
                tcpClient.Dispose();
            }

            disposed = true;
        }

        public void Close() => Dispose();

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }
    }
}
