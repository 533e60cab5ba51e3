/*
 * Timeslot selection that passes the sequence through unchanged, choosing nothing per timeslot.
 */
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters
{
    public class NoTimeslotSelectionFilter<T> : ITimeslotSelectionFilter<T>
    {
        public IEnumerable<T> Filter(IEnumerable<T> avQueryMatches)
        {
            return avQueryMatches;
        }
    }
}
