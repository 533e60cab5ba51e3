/*
 * Converts core query results into API objects, the opposite direction to ApiToCore. Matches,
 * tracks, coverage and gaps are mapped field by field, and track lengths and timestamps are read
 * through track extension helpers. The API coverage keeps the start points, lengths and gaps but
 * not the matched path. That is why ApiToCore has to rebuild a path from these numbers.
 */
using System.Linq;
using Core = SoundFingerprinting.Data;
using CoreQuery = SoundFingerprinting.Query;
using AlsavioApi = SoundFingerprinting.Alsavio.Api;

namespace SoundFingerprinting.Alsavio.Converters
{
    public static class CoreToApi
    {
        public static AlsavioApi.AVQueryMatch ToAvQueryMatch(CoreQuery.AVQueryMatch avQueryMatch, Core.TrackInfo track, System.DateTime registrationTime)
        {
            // A null stream id becomes an empty string; the registration time comes from the
            // caller and not from the match.
            return new AlsavioApi.AVQueryMatch(
                avQueryMatch.Id,
                ToTrackInfo(track),
                ToQueryMatch(avQueryMatch.Audio),
                ToQueryMatch(avQueryMatch.Video),
                avQueryMatch.StreamId ?? string.Empty,
                avQueryMatch.ReviewStatus,
                registrationTime);
        }

        public static AlsavioApi.TrackInfo ToTrackInfo(Core.TrackInfo trackInfo)
        {
            return new AlsavioApi.TrackInfo(
                trackInfo.Id,
                trackInfo.Title,
                trackInfo.Artist,
                trackInfo.GetMetaFieldsCopyExceptInternalKeysForApi(),
                trackInfo.MediaType,
                trackInfo.GetAudioTrackLength(),
                trackInfo.GetVideoTrackLength(),
                trackInfo.GetInsertDate(),
                trackInfo.GetLastModifiedTime());
        }
        
        private static AlsavioApi.QueryMatch? ToQueryMatch(Core.QueryMatch? queryMatch)
        {
            // A missing side stays null, so a match with only audio or only video keeps its other
            // side empty.
            if (queryMatch == null)
            {
                return null;
            }

            return new AlsavioApi.QueryMatch(queryMatch.QueryMatchId, ToCoverage(queryMatch.Coverage), queryMatch.MatchedAt);
        }

        public static AlsavioApi.Coverage ToCoverage(LCS.Coverage coverage)
        {
            return new AlsavioApi.Coverage(
                coverage.QueryMatchStartsAt,
                coverage.TrackMatchStartsAt,
                coverage.QueryCoverageWithPermittedGapsLength,
                coverage.TrackCoverageWithPermittedGapsLength,
                coverage.QueryDiscreteCoverageLength,
                coverage.TrackDiscreteCoverageLength,
                coverage.QueryLength,
                coverage.TrackLength,
                coverage.QueryGaps.Select(ToGap),
                coverage.TrackGaps.Select(ToGap));
        }

        private static AlsavioApi.Gap ToGap(CoreQuery.Gap gap)
        {
            // IsOnEdge is carried over, although the gap test in ApiToCore reads only Start and
            // End.
            return new AlsavioApi.Gap(gap.Start, gap.End, gap.IsOnEdge);
        }
    }
}
