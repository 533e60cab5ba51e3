namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters;

using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

/// <summary>
///  Allows only one best matching item per time slot.
///  Selects a best candidate per timeslot based on the scored selection criteria.
///  For example, each match recieves a unique score based on how similar it is with the original file.
///  Out of all matches in a timeslot, the one with the highest score will be selected.
/// </summary>
public class OneMatchPerTimeslotSelectionFilter<T> : ITimeslotSelectionFilter<T>
{
    private const double AccuracySeconds = 2.5;

    private const double CoverageThreshold = 0.7;

    private readonly EntryPropertiesResolver<T> entryPropertiesResolver;

    private readonly ILogger<OneMatchPerTimeslotSelectionFilter<T>> logger;

    protected OneMatchPerTimeslotSelectionFilter(EntryPropertiesResolver<T> entryPropertiesResolver,
        ILoggerFactory loggerFactory)
    {
        this.entryPropertiesResolver = entryPropertiesResolver;
        logger = loggerFactory.CreateLogger<OneMatchPerTimeslotSelectionFilter<T>>();
    }

    public IEnumerable<T> Filter(IEnumerable<T> avQueryMatches) =>
        GroupBy(avQueryMatches).SelectMany(PickCandidate);

    private IEnumerable<T> PickCandidate(List<T> matches) =>
        matches.OrderBy(m => entryPropertiesResolver.MatchedAt(m))
            .Aggregate(new Stack<T>(), (acc, next) =>
            {
                if (!acc.Any())
                {
                    acc.Push(next);
                    return acc;
                }

                if (StartsAtSameTimeslotOrCoverThreshold(acc.Peek(), next))
                {
                    // We have two entries in the same timeslot - a collision
                    // Compare them and pick the best one based on score
                    var previous = acc.Pop();
                    var best = PickBest(previous, next);

                    acc.Push(best);

                    return acc;
                }

                acc.Push(next);
                return acc;
            });

    private T PickBest(T a, T b)
    {
        var (_, _, _, scoreSelector) = entryPropertiesResolver;

        var max = scoreSelector(a) >= scoreSelector(b) ? a : b;
        logger.LogInformation("Both matches {A} and {B} start within the same time-location, picking best candidate {Best}", a, b, max);
        return max;
    }

    private bool StartsAtSameTimeslotOrCoverThreshold(T a, T b)
    {
        var (_, matchedAt, trackDiscreteCoverage, _) = entryPropertiesResolver;
        if (Math.Abs((matchedAt(a) - matchedAt(b)).TotalSeconds) <= AccuracySeconds)
        {
            return true;
        }

        var overlappingSecondsA = trackDiscreteCoverage(a);
        var trackStartsAtA = matchedAt(a);
        var trackEndsAtA = trackStartsAtA.AddSeconds(overlappingSecondsA);

        var overlappingSecondsB = trackDiscreteCoverage(b);
        var trackStartsAtB = matchedAt(b);
        var trackEndsAtB = trackStartsAtB.AddSeconds(overlappingSecondsB);

        var latestStart = trackStartsAtA > trackStartsAtB ? trackStartsAtA : trackStartsAtB;
        var earliestEnd = trackEndsAtA < trackEndsAtB ? trackEndsAtA : trackEndsAtB;

        var coverage = (earliestEnd - latestStart).TotalSeconds; // intersection
        return coverage / overlappingSecondsA >= CoverageThreshold || coverage / overlappingSecondsB >= CoverageThreshold;
    }

    private IEnumerable<List<T>> GroupBy(IEnumerable<T> avQueryMatches)
    {
        var queue = new Queue<List<T>>(new[] { avQueryMatches.ToList() });
        foreach (var grouping in entryPropertiesResolver.Grouping)
        {
            var dequeued = new List<List<T>>();
            while (queue.Any())
            {
                var candidates = queue.Dequeue().GroupBy(grouping)
                    .Select(grouped => grouped.ToList());
                dequeued.AddRange(candidates);
            }

            foreach (var d in dequeued)
            {
                queue.Enqueue(d);
            }
        }

        return queue;
    }
}
