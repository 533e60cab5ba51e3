/*
 * Routes request/reply calls to one of a set of Alsavio servers through a shared connection pool.
 * The follower addresses given at construction form both the fixed seed set and the initial
 * rotation. UpdateAlsavioServerSelection merges newly discovered servers and the seeds into the
 * rotation, which only ever grows. Each SafeRequestReply call shuffles the rotation and hands it
 * to the pool with the sticky connection ID. The pool reuses the live connection for that ID or
 * tries the shuffled servers in turn, and the payload is then sent over the returned connection.
 */
namespace SoundFingerprinting.Alsavio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using SoundFingerprinting.Alsavio.Protocol;

    internal class AlsavioServerSelectionStrategy : IAlsavioServerSelectionStrategy
    {
        private readonly IClientConnectionPool clientConnectionPool;

        /// <summary>
        /// Key under which the pool stores this strategy's connection, so calls keep reusing one
        /// connection while it stays connected.
        /// </summary>
        private readonly string stickyConnectionId;

        public AlsavioServerSelectionStrategy(
            string connectionId,
            IEnumerable<AlsavioServerAddress> followers,
            IClientConnectionPool connectionPool)
            : this(connectionPool, connectionId)
        {
            foreach (AlsavioServerAddress endpoint in followers)
            {
                this.rotation.Add(endpoint);
                this.seeds.Add(endpoint);
            }
        }

        private readonly ISet<AlsavioServerAddress> seeds = new HashSet<AlsavioServerAddress>();

        private readonly ISet<AlsavioServerAddress> rotation = new HashSet<AlsavioServerAddress>();

        private readonly object @lock = new object();

        public void UpdateAlsavioServerSelection(IEnumerable<AlsavioServerAddress> discoveredAlsavioServers)
        {
            lock (this.rotation)
            {
                // Set insertion ignores duplicates, so servers repeated across updates or already
                // present as seeds keep a single entry each.
                foreach (AlsavioServerAddress server in discoveredAlsavioServers.Concat(this.seeds))
                {
                    this.rotation.Add(server);
                }
            }
        }

        public IEnumerable<AlsavioServerAddress> GetRotationList()
        {
            lock (this.rotation)
            {
                var random = new Random();
                // Copies the set under the lock and orders it by a random key, so each call gets a
                // fresh shuffle; for example {A,B,C} may come back as B,A,C, and reconnections can
                // start from different servers.
                return new List<AlsavioServerAddress>(this.rotation).OrderBy(_ => random.Next()).ToList();
            }
        }

        public TReply SafeRequestReply<TRequest, TReply>(TRequest payload, OperationCode operation)
        {
            // It is NOT OK for two synchronized sends to different servers occur at the same time from one client
            // Can lead to stream corruption, as the only lock is on Send, while the Read is not synchronized

            lock (this.@lock)
            {
                // The shuffled list is only consulted by the pool when no connected connection
                // exists for the sticky ID.
                IEnumerable<AlsavioServerAddress> rotationList = this.GetRotationList();

                // get connection and send data
                AlsavioClientConnection client = this.clientConnectionPool.GetAlsavioClientConnection(this.stickyConnectionId, rotationList);
                return client.RequestReply<TRequest, TReply>(payload, operation);
            }
        }

        private AlsavioServerSelectionStrategy(IClientConnectionPool clientConnectionPool, string connectionId)
        {
            this.clientConnectionPool = clientConnectionPool;
            this.stickyConnectionId = connectionId;
        }
    }
}
