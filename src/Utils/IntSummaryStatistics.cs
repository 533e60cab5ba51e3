/*
 * Accumulates count, sum, bounds and mean of integers one at a time; Accept returns itself for
 * chaining.
 */
namespace SoundFingerprinting.Alsavio.Utils
{
    using System;

    public class IntSummaryStatistics
    {
        public static IntSummaryStatistics Empty { get; } = new IntSummaryStatistics();

        public IntSummaryStatistics Accept(int value)
        {
            if (Count > 0)
            {
                Min = Math.Min(Min, value);
                Max = Math.Max(Max, value);
            }
            else
            {
                // The first value seeds both bounds so the zero defaults don't count: accepting 5
                // then 3 gives Min 3, Max 5, Average 4.
                Min = Max = value;
            }

            Sum += value;
            Count++;
            Average = (double)Sum / Count;
            return this;
        }

        public int Min { get; private set; }

        public int Max { get; private set; }

        public long Sum { get; private set; }

        public long Count { get; private set; }

        public double Average { get; private set; }
    }
}
