// Stands in for the Alsavio server: listens on 127.0.0.1 and answers the library's protocol (its own classes) from memory.
namespace AlsavioServer
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging.Abstractions;

    using ProtoBuf;

    using SoundFingerprinting.Alsavio;
    using SoundFingerprinting.Alsavio.Payloads;
    using SoundFingerprinting.Alsavio.Protocol;
    using SoundFingerprinting.Alsavio.Protocol.Security;

    public sealed class AlsavioServerHost : IDisposable
    {
        private readonly TcpListener listener;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly ConcurrentDictionary<TcpClient, bool> clients = new ConcurrentDictionary<TcpClient, bool>();
        private readonly Dictionary<OperationCode, Func<Stream, byte[]>> handlers = new Dictionary<OperationCode, Func<Stream, byte[]>>();
        private readonly RequestHeaderParser headerParser = new RequestHeaderParser(NullLoggerFactory.Instance);
        private readonly Credentials credentials;
        private readonly InMemoryStore store = new InMemoryStore();

        public AlsavioServerHost(int port = 0, Credentials credentials = null)
        {
            this.credentials = credentials;
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            this.Address = new AlsavioServerAddress("127.0.0.1", ((IPEndPoint)this.listener.LocalEndpoint).Port);
            this.ClusterAddresses = new List<AlsavioServerAddress> { this.Address };
            this.store.Register(this);
            this.On<AlsavioClusterDetailsPayload, AlsavioServerAddress[]>(OperationCode.ClusterDetails, _ => this.ClusterAddresses.ToArray());
            _ = Task.Run(this.AcceptAsync);
        }

        public AlsavioServerAddress Address { get; }

        /// <summary>Addresses this server reports as its cluster (itself by default).</summary>
        public List<AlsavioServerAddress> ClusterAddresses { get; }

        internal void On<TRequest, TReply>(OperationCode operation, Func<TRequest, TReply> handle)
        {
            this.handlers[operation] = body =>
            {
                var request = Serializer.DeserializeWithLengthPrefix<SoundFingerprintingRequest<TRequest>>(body, PrefixStyle.Fixed32);
                if (!this.IsSigned(request))
                {
                    return Reply<string>(null, ReplyCode.Error, "Request signature is not valid");
                }

                lock (this.store)
                {
                    return Reply(handle(request.Payload), ReplyCode.Ok, null);
                }
            };
        }

        public void Dispose()
        {
            this.cancellation.Cancel();
            this.listener.Stop();
            foreach (var client in this.clients.Keys)
            {
                client.Dispose();
            }
        }

        private async Task AcceptAsync()
        {
            while (!this.cancellation.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await this.listener.AcceptTcpClientAsync(this.cancellation.Token);
                }
                catch (Exception) when (this.cancellation.IsCancellationRequested)
                {
                    return;
                }

                this.clients[client] = true;
                _ = Task.Run(() => this.ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                while (await this.headerParser.ParseAsync(stream, this.cancellation.Token) is { } header)
                {
                    byte[] body = header.CompressionMethod == CompressionMethod.None
                        ? await ReadPrefixedAsync(stream, this.cancellation.Token)
                        : Decompress(await ReadExactlyAsync(stream, (int)header.PayloadLength, this.cancellation.Token), header.CompressionMethod);
                    byte[] reply = this.Handle(header.Operation, body);
                    if (header.CompressionMethod != CompressionMethod.None)
                    {
                        reply = Compress(reply, header.CompressionMethod);
                        var replyHeader = new ReplyHeader(1, header.CompressionMethod, (uint)reply.Length).GetBytes();
                        await stream.WriteAsync(replyHeader, this.cancellation.Token);
                    }

                    await stream.WriteAsync(reply, this.cancellation.Token);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is OperationCanceledException || e is ObjectDisposedException)
            {
                // client went away or server stopped
            }
            finally
            {
                this.clients.TryRemove(client, out _);
                client.Dispose();
            }
        }

        private byte[] Handle(OperationCode operation, byte[] body)
        {
            if (!this.handlers.TryGetValue(operation, out var handler))
            {
                return Reply<string>(null, ReplyCode.Error, $"Unknown operation {operation}");
            }

            try
            {
                return handler(new MemoryStream(body));
            }
            catch (Exception e)
            {
                return Reply<string>(null, ReplyCode.Error, $"{operation} failed: {e.Message}");
            }
        }

        private bool IsSigned<T>(SoundFingerprintingRequest<T> request)
        {
            if (this.credentials == null)
            {
                return true;
            }

            if (request.Signature?.Digest == null || request.Signature.ClientId != this.credentials.ClientId)
            {
                return false;
            }

            var expected = new SoundFingerprinting.Alsavio.Protocol.Security.HMAC().ComputeHash(Convert.FromBase64String(this.credentials.ApiKey), new RequestDataSelector().Select(request));
            return CryptographicOperations.FixedTimeEquals(expected, request.Signature.Digest);
        }

        private static byte[] Reply<T>(T payload, ReplyCode code, string error)
        {
            var stream = new MemoryStream();
            Serializer.SerializeWithLengthPrefix(stream, new SoundFingerprintingReply<T>(payload, code, error), PrefixStyle.Fixed32);
            return stream.ToArray();
        }

        private static async Task<byte[]> ReadPrefixedAsync(Stream stream, CancellationToken token)
        {
            var prefix = await ReadExactlyAsync(stream, 4, token);
            var message = await ReadExactlyAsync(stream, BitConverter.ToInt32(prefix, 0), token);
            var body = new byte[4 + message.Length];
            prefix.CopyTo(body, 0);
            message.CopyTo(body, 4);
            return body;
        }

        private static async Task<byte[]> ReadExactlyAsync(Stream stream, int length, CancellationToken token)
        {
            var buffer = new byte[length];
            await stream.ReadExactlyAsync(buffer, token);
            return buffer;
        }

        private static byte[] Decompress(byte[] data, CompressionMethod method)
        {
            using var source = new MemoryStream(data);
            using Stream decompressor = method == CompressionMethod.GZip ? new GZipStream(source, CompressionMode.Decompress) : new DeflateStream(source, CompressionMode.Decompress);
            var result = new MemoryStream();
            decompressor.CopyTo(result);
            return result.ToArray();
        }

        private static byte[] Compress(byte[] data, CompressionMethod method)
        {
            var result = new MemoryStream();
            using (Stream compressor = method == CompressionMethod.GZip ? new GZipStream(result, CompressionLevel.Fastest, true) : new DeflateStream(result, CompressionLevel.Fastest, true))
            {
                compressor.Write(data, 0, data.Length);
            }

            return result.ToArray();
        }
    }
}
