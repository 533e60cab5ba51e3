/*
 * Buffers values from a producer for asynchronous enumeration through a bounded channel. When the
 * channel is full, the oldest buffered value is dropped and logged instead of blocking the writer.
 * With capacity 2, adding a, b and c drops and logs a, and enumeration then yields b and c.
 */
namespace SoundFingerprinting.Alsavio
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Channels;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;

    public class ChannelRealtimeCollection<T> : IAsyncEnumerable<T>
    {
        public ChannelRealtimeCollection(int channelMaxCapacity, ILoggerFactory loggerFactory)
        {
            var logger = loggerFactory.CreateLogger<ChannelRealtimeCollection<T>>();
            InnerChannel = Channel.CreateBounded<T>(
                new BoundedChannelOptions(channelMaxCapacity) { FullMode = BoundedChannelFullMode.DropOldest },
                payload => logger.LogError(
                    "Realtime channel adapter drops incoming payload Payload=[{Payload}], MaxCapacity=[{MaxCapacity}] reached",
                    payload,
                    channelMaxCapacity));
        }

        private Channel<T> InnerChannel { get; }

        public void Add(T payload)
        {
            // In drop-oldest mode a full channel still accepts the write, so this fails once
            // adding has been completed.
            if (!InnerChannel.Writer.TryWrite(payload))
            {
                throw new InvalidOperationException($"Could not write Payload=[{payload}] into the channel");
            }
        }

        public void CompleteAdding() => InnerChannel.Writer.TryComplete();

        public async IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            // The loop ends only after CompleteAdding has been called and every buffered value has
            // been read, or when cancellation is requested.
            while (await InnerChannel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return await InnerChannel.Reader.ReadAsync(cancellationToken);
            }
        }
    }
}
