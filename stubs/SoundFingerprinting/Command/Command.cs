// Stands in for the SoundFingerprinting core library: delay and back-off policies of the real-time query (SoundFingerprinting.Command).
namespace SoundFingerprinting.Command
{
    using System;

    public interface IDelayStrategy
    {
        TimeSpan NextDelay();
    }

    /// <summary>Waits a random time between min and max seconds.</summary>
    public class RandomDelayStrategy : IDelayStrategy
    {
        private readonly double minSeconds;
        private readonly double maxSeconds;

        public RandomDelayStrategy(double minSeconds, double maxSeconds)
        {
            this.minSeconds = minSeconds;
            this.maxSeconds = maxSeconds;
        }

        public TimeSpan NextDelay() => TimeSpan.FromSeconds(this.minSeconds + Random.Shared.NextDouble() * (this.maxSeconds - this.minSeconds));
    }

    public interface IBackoffPolicy
    {
        bool CanRetry { get; }

        TimeSpan RemainingDelay { get; }

        void Success();

        void Failure();
    }

    /// <summary>After n failures in a row, waits a random time up to min(max, base * 2^(n-1)) before a retry is allowed.</summary>
    public class RandomExponentialBackoffPolicy : IBackoffPolicy
    {
        private readonly TimeSpan baseDelay;
        private readonly TimeSpan maxDelay;
        private int failures;
        private DateTime retryAt = DateTime.MinValue;

        public RandomExponentialBackoffPolicy() : this(TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(2))
        {
        }

        public RandomExponentialBackoffPolicy(TimeSpan baseDelay, TimeSpan maxDelay)
        {
            this.baseDelay = baseDelay;
            this.maxDelay = maxDelay;
        }

        public bool CanRetry => this.RemainingDelay <= TimeSpan.Zero;

        public TimeSpan RemainingDelay
        {
            get
            {
                var remaining = this.retryAt - DateTime.UtcNow;
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        public void Success()
        {
            this.failures = 0;
            this.retryAt = DateTime.MinValue;
        }

        public void Failure()
        {
            this.failures++;
            double cap = Math.Min(this.maxDelay.TotalSeconds, this.baseDelay.TotalSeconds * Math.Pow(2, Math.Min(30, this.failures - 1)));
            this.retryAt = DateTime.UtcNow.AddSeconds(cap * (0.5 + 0.5 * Random.Shared.NextDouble()));
        }
    }
}
