/*
 * Keeps at most one Alsavio client connection per connection UID and hands it out to callers.
 * Under a single lock, a lookup returns the pooled connection while it reports Connected.
 * Otherwise it walks the caller's server list in order, opens a TCP client to the first server
 * that accepts, and stores the result under the UID, closing any connection it replaces. After
 * disposal every pooled connection is disposed and further lookups throw ObjectDisposedException.
 */
namespace SoundFingerprinting.Alsavio
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net.Sockets;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Alsavio.Protocol;

    internal sealed class ClientConnectionPool : IClientConnectionPool
    {
        /// <summary>
        /// Error code carried by the SocketException raised when no server in the list could be
        /// connected.
        /// </summary>
        private const int WSAECONNABORTED = 10053; // An established connection was aborted by the software in your host machine

        private readonly ConcurrentDictionary<string, AlsavioClientConnection> clientPool = new ConcurrentDictionary<string, AlsavioClientConnection>();

        private readonly object syncRoot = new object();

        private readonly ITcpClientFactory tcpClientFactory;

        private readonly IClientProtocol protocol;

        private readonly ILogger<ClientConnectionPool> logger;

        private bool disposed;

        public ClientConnectionPool(ITcpClientFactory tcpClientFactory, IClientProtocol protocol, ILoggerFactory loggerFactory)
        {
            this.tcpClientFactory = tcpClientFactory;
            this.protocol = protocol;
            this.logger = loggerFactory.CreateLogger<ClientConnectionPool>();
        }

        public AlsavioClientConnection GetAlsavioClientConnection(string connectionUid, IEnumerable<AlsavioServerAddress> rotationList)
        {
            this.ThrowIfDisposed();
            // Holding the lock across lookup and reconnect keeps two callers with the same UID
            // from both opening new connections.
            lock (this.syncRoot)
            {
                if (this.clientPool.TryGetValue(connectionUid, out AlsavioClientConnection con))
                {
                    // A disconnected entry is not removed here; AddOrUpdate in StartNewConnection
                    // closes and replaces it once another server accepts.
                    if (con.Connected)
                    {
                        return con;
                    }
                    
                    this.logger.LogInformation("Trying to connect to new Alsavio server with connection UID {ConnectionUid}", connectionUid);
                    return this.GetConnection(connectionUid, rotationList);
                }

                return this.GetConnection(connectionUid, rotationList);
            }
        }

        private void CloseConnection(string connectionUid)
        {
            if (!this.clientPool.TryRemove(connectionUid, out AlsavioClientConnection con))
            {
                return;
            }

            con.Close();
            this.logger.LogTrace("Connection {ConnectionUid} closed", connectionUid);
        }

        private AlsavioClientConnection GetConnection(string connectionUid, IEnumerable<AlsavioServerAddress> servers)
        {
            // Servers are tried in the order given. An empty list skips the loop and goes straight
            // to the throw below.
            foreach (AlsavioServerAddress server in servers)
            {
                try
                {
                    return this.StartNewConnection(connectionUid, server);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    // Only socket and disposed-object failures move on to the next server; any
                    // other exception escapes to the caller with the pooled entry unchanged.
                    this.logger.LogError(ex, "Failed to connect to {Server}. Trying next server in the list", server);
                }
            }

            // Reached when every server failed or the list was empty; any stale pooled entry for
            // the UID stays in the dictionary.
            throw new SocketException(WSAECONNABORTED);
        }

        private AlsavioClientConnection StartNewConnection(string connectionUid, AlsavioServerAddress server)
        {
            this.logger.LogInformation("Initiating new connection to {Server}, for connection ID {ConnectionUid}", server, connectionUid);
            TcpClient tcpConnection = this.tcpClientFactory.GetTcpClient(server.Hostname, server.Port);
            var newConnection = new AlsavioClientConnection(server, tcpConnection, this.protocol);
            // The update delegate closes the previous connection for this UID so its socket is not
            // left open once replaced.
            this.clientPool.AddOrUpdate(connectionUid, newConnection, (_, oldConnection) =>
            {
                oldConnection.Close();
                return newConnection;
            });

            return newConnection;
        }

        public void Dispose() => this.Dispose(true);

        private void Dispose(bool disposing)
        {
            // Setting the flag after the loop makes a second Dispose call a no-op.
            if (disposing && !this.disposed)
            {
                foreach (AlsavioClientConnection con in this.clientPool.Values)
                {
                    con.Dispose();
                }

                this.disposed = true;
            }
        }

        private void ThrowIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
        }
    }
}
