// Stands in for the SoundFingerprinting core library: a time segment in seconds (SoundFingerprinting.Utils).
namespace SoundFingerprinting.Utils
{
    public class TimeSegment
    {
        public TimeSegment(double startsAt, double endsAt)
        {
            this.StartsAt = startsAt;
            this.EndsAt = endsAt;
        }

        public double StartsAt { get; }

        public double EndsAt { get; }

        public double TotalSeconds => this.EndsAt - this.StartsAt;

        public override string ToString() => $"[{this.StartsAt:0.00}-{this.EndsAt:0.00}]";
    }
}
