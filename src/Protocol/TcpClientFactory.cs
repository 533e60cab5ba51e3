/*
 * Opens a TCP connection with retries. GetTcpClient tries up to connectionAttempts times through
 * TryConnect, which starts ConnectAsync and waits for the connection or a fixed 60-second timeout,
 * whichever comes first, while honoring the caller's cancellation token. Socket and disposal
 * errors lead to a random pause before the next try, and the last attempt's error is rethrown. A
 * connected client gets the configured send and receive timeouts.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SoundFingerprinting.Alsavio.Protocol
{
    internal class TcpClientFactory : ITcpClientFactory
    {
        /// <summary>
        /// Error code for the exception thrown when the attempts run out without any exception
        /// being raised.
        /// </summary>
        private const int WSAECONNABORTED = 10053;
        private const int ConnectionRetryMinWait = 1000; // 1s
        private const int ConnectionRetryMaxWait = 7000; // 7s
        private const int ConnectionTimeoutMs = 60000; // 60s
        private readonly int connectionAttempts;
        private readonly int receiveSendTimeoutMs;
        private readonly CancellationToken cancellationToken;
        private readonly ILogger<TcpClientFactory> logger;
        /// <summary>
        /// Shared across retries and locked in GetDelayInMilliseconds, since Random is not
        /// thread-safe.
        /// </summary>
        private readonly Random random = new Random();

        public TcpClientFactory(int connectionAttempts, TimeSpan receiveSendTimeout, ILoggerFactory loggerFactory, CancellationToken cancellationToken)
        {
            this.connectionAttempts = connectionAttempts;
            // Truncated to whole milliseconds, because TcpClient timeouts take int milliseconds.
            receiveSendTimeoutMs = (int)receiveSendTimeout.TotalMilliseconds;
            this.cancellationToken = cancellationToken;
            logger = loggerFactory.CreateLogger<TcpClientFactory>();
        }

        public TcpClient GetTcpClient(string hostname, int port)
        {
            // If connectionAttempts is zero or less, the loop never runs and the method goes
            // straight to the final SocketException.
            for (var remainingAttempts = connectionAttempts; remainingAttempts > 0; remainingAttempts--)
            {
                // Checked before each attempt, so a cancelled token stops retrying with
                // OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();

                var finalAttempt = remainingAttempts == 1;
                try
                {
                    // A timeout makes TryConnect return false without throwing, so the loop
                    // retries at once with no delay.
                    if (TryConnect(hostname, port, receiveSendTimeoutMs, out var tcpClient))
                    {
                        return tcpClient;
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    // On the last attempt the caught exception is rethrown as is, in place of the
                    // generic one below.
                    if (finalAttempt)
                    {
                        logger.LogWarning("Exhausted all attempts to connect to {Hostname}:{Port}", hostname, port);
                        throw;
                    }

                    // Example: with three attempts all failing with SocketException, the first two
                    // each wait a random delay and the third rethrows.
                    var delayMs = GetDelayInMilliseconds();
                    logger.LogWarning(
                        "Could not establish connection to {Hostname}:{Port}. {Attempts} attempts left. Waiting {DelayInMilliseconds}ms before attempting next connection. {Message}",
                        hostname, port, remainingAttempts - 1, delayMs, ex.Message);
                    // Passing the token lets cancellation cut the pause short, and Wait then
                    // throws OperationCanceledException.
                    Task.Delay(delayMs, cancellationToken).Wait(cancellationToken);
                }
            }

            // Reached only when every attempt timed out without an exception, or when
            // connectionAttempts is below one.
            logger.LogWarning("Exhausted all attempts to connect to {Hostname}:{Port}. Tried {ConnectionAttempts} times",
                hostname, port, connectionAttempts);
            throw new SocketException(WSAECONNABORTED); // connection aborted
        }

        private bool TryConnect(string hostname, int port, int receiveSendTimeout, out TcpClient connectedClient)
        {
            connectedClient = null;

            // After 60 seconds this source's registration completes the timeout task, which gives
            // WaitAny a second task to race the connection against.
            using (var timeoutCts = new CancellationTokenSource(ConnectionTimeoutMs))
            {
                var timeout = new TaskCompletionSource<bool>();
                // The TaskCompletionSource is passed as state, and TrySetResult ignores a second
                // completion.
                var timeoutRegistration = timeoutCts.Token.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), timeout);
                try
                {
                    // A new client is made for each attempt. It is disposed on failure, and on
                    // success it passes to the caller, who owns it.
                    var tcpClient = new TcpClient();

                    var connection = tcpClient.ConnectAsync(hostname, port);

                    if (DidConnectWithinProvidedTimeout(tcpClient, connection, timeout.Task, cancellationToken))
                    {
                        tcpClient.ReceiveTimeout = receiveSendTimeout;
                        tcpClient.SendTimeout = receiveSendTimeout;

                        connectedClient = tcpClient;
                        return true;
                    }

                    logger.LogWarning("Could not connect to provided endpoint {Hostname}:{Port} in configured timeframe {ConnectionTimeoutMs}ms",
                        hostname, port, ConnectionTimeoutMs);
                }
                finally
                {
                    // Unregistering keeps the timer callback from running after this method
                    // returns; the using block disposes the token source.
                    timeoutRegistration.Dispose();
                }

                return false;
            }
        }

        /// <summary>
        /// Returns true only if the connection task finished first and neither faulted nor was
        /// cancelled. When the timeout wins, the client is disposed and false is returned. For a
        /// faulted connection, GetResult rethrows the original exception, such as SocketException,
        /// without an AggregateException wrapper, so GetTcpClient can catch it and retry.
        /// </summary>
        private static bool DidConnectWithinProvidedTimeout(TcpClient tcpClient, Task connection, Task timeout, CancellationToken cancellation)
        {
            if (Task.WaitAny(new[] { connection, timeout }, cancellation) != 0)
            {
                tcpClient.Dispose();
                return false;
            }

            if (connection != null && !connection.IsFaulted && !connection.IsCanceled)
            {
                return true;
            }

            tcpClient.Dispose();

            // A cancelled connection task has no Exception, so that case only returns false.
            if (connection.Exception != null)
            {
                // rethrow connection exception
                connection.GetAwaiter().GetResult();
            }

            return false;
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so delays range from 1000 to 6999 ms.
        /// </summary>
        private int GetDelayInMilliseconds()
        {
            lock (random)
            {
                return random.Next(ConnectionRetryMinWait, ConnectionRetryMaxWait);
            }
        }
    }
}
