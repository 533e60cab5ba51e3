/*
 * Converts API-side match, track and coverage objects into core query types. ToAvQueryMatch splits
 * a match into its audio and video sides and converts each with its own fingerprint length.
 * ToCoverage rebuilds a matched path from summary numbers alone. It spreads evenly spaced points
 * over the discrete coverage lengths, then uses the gap lists to drop a point or hold one side
 * still, and wraps the path in an LCS coverage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core = SoundFingerprinting.Data;
using CoreQuery = SoundFingerprinting.Query;
using AlsavioApi = SoundFingerprinting.Alsavio.Api;

namespace SoundFingerprinting.Alsavio.Converters
{
    public static class ApiToCore
    {
        public static CoreQuery.AVQueryMatch ToAvQueryMatch(AlsavioApi.AVQueryMatch avQueryMatch)
        {
            // Either side may be absent; ToQueryMatch turns a null side into null.
            var (audioQueryMatch, videoQueryMatch) = avQueryMatch;
            return new CoreQuery.AVQueryMatch(
                avQueryMatch.Id, 
                ToQueryMatch(audioQueryMatch, avQueryMatch.Track, 1.4862d /* fingerprint length in seconds */), 
                ToQueryMatch(videoQueryMatch, avQueryMatch.Track, 0.03333333507180214d /* fingerprint length in seconds */), 
                avQueryMatch.StreamId, 
                avQueryMatch.ReviewStatus);
        }

        private static Core.QueryMatch? ToQueryMatch(AlsavioApi.QueryMatch? queryMatch, AlsavioApi.TrackInfo trackInfo, double fingerprintLength)
        {
            if (queryMatch == null)
            {
                return null;
            }

            var coverage = ToCoverage(queryMatch.Coverage, fingerprintLength);
            var track = ToTrackInfo(trackInfo);

            return new Core.QueryMatch(queryMatch.QueryMatchId, track, coverage, queryMatch.MatchedAt);
        }
        
        public static Core.TrackInfo ToTrackInfo(AlsavioApi.CreateTrack createTrack)
        {
            // Any is refused with an ArgumentException; a null title or artist becomes an empty
            // string.
            if (createTrack.MediaType == Data.MediaType.Any)
            {
                throw new ArgumentException("Any media type can't be set on TrackInfo object");
            }

            return new Core.TrackInfo(createTrack.Id, createTrack.Title ?? string.Empty, createTrack.Artist ?? string.Empty, createTrack.MetaFields, createTrack.MediaType);
        }

        public static Core.TrackInfo ToTrackInfo(AlsavioApi.TrackInfo trackInfo)
        {
            // Meta fields are rebuilt from the API track by a TrackExtensions helper before the
            // core track is created.
            var metaFields = TrackExtensions.GetRestoredApiTrackMetaFields(trackInfo);
            return new Core.TrackInfo(trackInfo.Id, trackInfo.Title, trackInfo.Artist, metaFields, trackInfo.MediaType);
        }

        public static LCS.Coverage ToCoverage(AlsavioApi.Coverage coverage, double fingerprintLength)
        {
            // One point per 1/30 second of the longer discrete coverage, rounded up: query 2.01 s
            // and track 1.5 s give max(60.3, 45), so 61 points. Zero lengths give 0 points and an
            // empty path.
            var maxPoints = (int)Math.Ceiling(Math.Max(coverage.QueryDiscreteCoverageLength / 0.03333333333333333d, coverage.TrackDiscreteCoverageLength / 0.03333333333333333d));
            var path = Enumerable.Range(0, maxPoints).Select(index =>
                {
                    // Point i sits at start plus length/maxPoints times i, so the last point lands
                    // one step short of the end: start 10, length 2.01 and 61 points put index 60
                    // near 11.977.
                    var queryMatchAt = coverage.QueryMatchStartsAt + (coverage.QueryDiscreteCoverageLength / maxPoints) * index;
                    var trackMatchAt = coverage.TrackMatchStartsAt + (coverage.TrackDiscreteCoverageLength / maxPoints) * index;
                    // Both sequence numbers equal the index, and the score is 0.
                    return new CoreQuery.MatchedWith((uint) index, (float) queryMatchAt, (uint) index, (float) trackMatchAt, 0d);
                }).Aggregate(new List<CoreQuery.MatchedWith>(), (acc, next) =>
                {
                    // The first point is always kept, even if it falls inside a gap.
                    if (!acc.Any())
                    {
                        acc.Add(next);
                        return acc;
                    }

                    var isInsideTrackGap = IsInsideGap(next.TrackMatchAt, coverage.TrackGaps ?? Enumerable.Empty<AlsavioApi.Gap>(), fingerprintLength);
                    var isInsideQueryGap = IsInsideGap(next.QueryMatchAt, coverage.QueryGaps ?? Enumerable.Empty<AlsavioApi.Gap>(), fingerprintLength);

                    // A point inside a gap on both sides is dropped altogether.
                    if (isInsideTrackGap && isInsideQueryGap)
                    {
                        return acc;
                    }

                    if (isInsideTrackGap)
                    {
                        // In a track gap only the query side advances; the track side repeats the
                        // last kept point, so it stands still.
                        var lastTrackMatch = acc.Last();
                        acc.Add(new CoreQuery.MatchedWith(next.QuerySequenceNumber, next.QueryMatchAt, lastTrackMatch.TrackSequenceNumber, lastTrackMatch.TrackMatchAt, next.Score));
                        return acc;
                    }

                    if (isInsideQueryGap)
                    {
                        // This mirrors the case above, so the query side stands still while the
                        // track side advances.
                        var lastQueryMatch = acc.Last();
                        acc.Add(new CoreQuery.MatchedWith(lastQueryMatch.QuerySequenceNumber, lastQueryMatch.QueryMatchAt, next.TrackSequenceNumber, next.TrackMatchAt, next.Score));
                        return acc;
                    }

                    acc.Add(next);
                    return acc;
                });
            
            // The query and track lengths come straight from the API coverage and are not
            // recomputed from the rebuilt path.
            return new LCS.Coverage(
                path,
                coverage.QueryLength,
                coverage.TrackLength,
                fingerprintLength,
                2 /* seconds */);
        }

        private static bool IsInsideGap(float matchedAt, IEnumerable<AlsavioApi.Gap> gaps, double fingerprintLength)
        {
            // A point counts as the span from matchedAt to matchedAt plus one fingerprint length,
            // and it is inside a gap if that span touches the gap, ends included. At 4.0 s with
            // audio length 1.4862 and a gap from 5.0 to 6.0, 5.4862 ≥ 5.0 and 4.0 ≤ 6.0, so the
            // point is inside.
            return gaps.Any(gap => matchedAt + fingerprintLength >= gap.Start && matchedAt <= gap.End);
        }
    }
}
