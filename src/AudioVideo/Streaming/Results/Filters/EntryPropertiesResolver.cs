namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters;

using System;
using System.Collections.Generic;

/// <summary>
///  Entry properties resolver
/// </summary>
public record EntryPropertiesResolver<T>(IEnumerable<Func<T, string>> Grouping, Func<T, DateTime> MatchedAt,
    Func<T, double> TrackDiscreteCoverage, Func<T, double> ScoreSelector);
