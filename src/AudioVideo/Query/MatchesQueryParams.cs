/*
 * Carries the parameters of a matches query, covering time range, stream, result limit, filters, a
 * free-text term and a paging cursor, as an immutable protobuf-net message. SkipConstructor lets
 * deserialization set the get-only properties without calling the constructor.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Query;

using System;

using Api;

using ProtoBuf;

[ProtoContract(SkipConstructor = true)]
public class MatchesQueryParams
{
    public MatchesQueryParams(
        string? q,
        DateTime from,
        DateTime to,
        FromToQueryType fromToQueryType,
        string? streamId,
        int limit,
        string[]? filters,
        Cursor? cursor)
    {
        StreamId = streamId;
        Limit = limit;
        FromToQueryType = fromToQueryType;
        From = from;
        To = to;
        Q = q;
        Filters = filters;
        Cursor = cursor;
    }

    /// <summary>
    /// The ProtoMember numbers are wire field tags. Changing or reusing one breaks reading of
    /// messages serialized earlier.
    /// </summary>
    [ProtoMember(1)]
    public DateTime From { get; }

    [ProtoMember(2)]
    public DateTime To { get; }

    [ProtoMember(3)]
    public string? StreamId { get; }

    [ProtoMember(4)]
    public int Limit { get; }

    [ProtoMember(5)]
    public FromToQueryType FromToQueryType { get; }

    [ProtoMember(6)]
    public string[]? Filters { get; }

    [ProtoMember(7)]
    public string? Q { get; }

    [ProtoMember(8)]
    public Cursor? Cursor { get; }

    public override string ToString()
    {
        // Filters and Cursor are written through their own ToString output.
        return $"From: {From}, To: {To}, StreamId: {StreamId}, Limit: {Limit}, FromToQueryType: {FromToQueryType}, Filters: {Filters}, Q: {Q}, Cursor: {Cursor}";
    }
}
