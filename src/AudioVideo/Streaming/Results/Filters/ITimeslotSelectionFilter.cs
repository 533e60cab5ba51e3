/*
 * Filters a sequence of query matches by timeslot, returning a sequence.
 */
using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters
{
    public interface ITimeslotSelectionFilter<T>
    {
        IEnumerable<T> Filter(IEnumerable<T> avQueryMatches);
    }
}
