/*
 * Returns the number of seconds two date ranges share, or zero when they do not overlap.
 */
namespace SoundFingerprinting.Alsavio.Duplicates;

using System;

public static class DateUtils
{
    public static double OverlapLength(DateTime start1, DateTime end1, DateTime start2, DateTime end2)
    {
        if (start1 < end2 && start2 < end1)
        {
            // The overlap runs from the later start to the earlier end, so 0–20 s and 15–30 s give
            // 5 seconds, while ranges that only touch at an endpoint give zero.
            var overlapEnd = end1 > end2 ? end2 : end1;
            if (start1 <= start2)
            {
                return (overlapEnd - start2).TotalSeconds;
            }
            else
            {
                return (overlapEnd - start1).TotalSeconds;
            }
        }

        return 0;
    }
}
