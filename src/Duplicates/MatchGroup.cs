namespace SoundFingerprinting.Alsavio.Duplicates;

using System;
using System.Collections.Generic;
using System.Linq;

using ProtoBuf;

using SoundFingerprinting.Data;

/// <summary>
/// Match groups created by MatchAggregator.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class MatchGroup
{
    [ProtoMember(4)]
    private readonly List<Match> matches;

    /// <summary>
    /// A group always starts with exactly one match, and its region is that match's span.
    /// </summary>
    public MatchGroup(string streamId, Match firstMatch)
    {
        StreamId = streamId;
        matches = new List<Match> { firstMatch };

        RegionStart = firstMatch.QueryMatch.Start;
        RegionEnd = firstMatch.QueryMatch.End;
    }

    /// <summary>
    /// Shares the match list with the source group rather than copying it, so later additions show
    /// in both.
    /// </summary>
    public MatchGroup(MatchGroup group, MediaType mediaType)
    {
        StreamId = group.StreamId;

        RegionStart = group.RegionStart;
        RegionEnd = group.RegionEnd;

        matches = group.matches;
        MediaType = mediaType;
    }
    
    /// <summary>
    /// Gets audio queried match Id.
    /// </summary>
    [ProtoMember(1)]
    public string StreamId { get; }

    /// <summary>
    /// Gets a region start.
    /// </summary>
    [ProtoMember(2)]
    public DateTime RegionStart { get; private set; }

    /// <summary>
    /// Gets a region end.
    /// </summary>
    [ProtoMember(3)]
    public DateTime RegionEnd { get; private set; }

    /// <summary>
    /// Gets the media type of this group.
    /// </summary>
    [ProtoMember(5)]
    public MediaType MediaType { get; }

    /// <summary>
    /// Gets a match group length.
    /// </summary>
    public double Length => (RegionEnd - RegionStart).TotalSeconds;

    /// <summary>
    /// Gets match set.
    /// </summary>
    public IEnumerable<Match> Matches => matches.OrderBy(match => match.QueryMatch.Start);

    /// <summary>
    /// Try to add a new match that belongs to the current match.
    /// </summary>
    /// <param name="match">Match candidate</param>
    /// <returns>True, if match was added, false otherwise</returns>
    private bool TryAdd(Match match)
    {
        // Mixing streams is a caller error and throws instead of returning false.
        if (match.QueryMatch.StreamId != StreamId)
        {
            throw new ArgumentException("Can't group matches that come from different query streams", nameof(match.QueryMatch));
        }

        // A match starting exactly at RegionEnd still joins, so touching matches merge into one
        // group.
        if (match.QueryMatch.Start > RegionEnd)
        {
            return false;
        }

        AddMatch(match);
        return true;
    }

    private void AddMatch(Match match)
    {
        matches.Add(match);
        
        // The region only widens, taking the earliest start and the latest end seen.
        RegionStart = RegionStart < match.QueryMatch.Start ? RegionStart : match.QueryMatch.Start;
        RegionEnd = RegionEnd > match.QueryMatch.End ? RegionEnd : match.QueryMatch.End;
    }

    /// <summary>
    /// Groups a continuous set of matches to a set of regions.
    /// </summary>
    /// <param name="completedMatches">Matches from the audio match result</param>
    /// <param name="streamId">Stream Id</param>
    /// <returns>Stack of match groups for a stream id, where the bottom is the latest group, top of the stack is the head group</returns>
    public static IEnumerable<MatchGroup> GroupMatches(IEnumerable<Match> completedMatches, string streamId)
    {
        // Matches are sorted by start, so each one can only join the group on top of the stack.
        // The top is always the most recently started group.
        return completedMatches.OrderBy(match => match.QueryMatch.Start)
            .Aggregate(new Stack<MatchGroup>(), (stack, current) =>
            {
                if (!stack.Any())
                {
                    stack.Push(new MatchGroup(streamId, current));
                    return stack;
                }

                if (!stack.Peek().TryAdd(current))
                {
                    stack.Push(new MatchGroup(streamId, current));
                }

                return stack;
            });
    }
}
