/*
 * Rewrites stored query matches for a track in bulk. One path pages through every match of a track
 * and re-registers each one under a replacement track, keeping its id and other fields. The other
 * path first inserts a new track for each split region whose hashes don't already strongly match a
 * stored track. It then splits each old match across those new tracks and registers the pieces,
 * and finally deletes the original track's matches. If any step of the split path throws, the
 * tracks it inserted and their matches are deleted, and the error is logged instead of rethrown.
 */
namespace SoundFingerprinting.Alsavio.QueryMatches
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Builder;
    using SoundFingerprinting.Command;
    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Alsavio.AudioVideo.Query;
    using SoundFingerprinting.Alsavio.Converters;
    using SoundFingerprinting.Alsavio.Duplicates;
    using SoundFingerprinting.LCS;
    using SoundFingerprinting.Utils;

    using AVQueryMatch = SoundFingerprinting.Alsavio.Api.AVQueryMatch;
    using AVQueryMatches = SoundFingerprinting.Alsavio.Api.AVQueryMatches;
    using Cursor = SoundFingerprinting.Alsavio.Api.Cursor;
    using Facet = SoundFingerprinting.Alsavio.Api.Facet;

    public class TrackUpdateService : ITrackUpdateService
    {
        /// <summary>
        /// Coverage passed to the strong already-tagged check; a split region whose query result
        /// passes this check is not inserted as a new track.
        /// </summary>
        private const double TrackCoverageThreshold = 0.7;

        /// <summary>
        /// Vote threshold applied to both audio and video when querying a split region, so that
        /// weaker candidate matches are still returned.
        /// </summary>
        private const int LaxThresholdVotes = 3;

        private readonly IModelServiceFactory modelServiceFactory;

        private readonly ILogger<TrackUpdateService> logger;

        public TrackUpdateService(IModelServiceFactory modelServiceFactory, ILogger<TrackUpdateService> logger)
        {
            this.modelServiceFactory = modelServiceFactory;
            this.logger = logger;
        }

        public Task ReplaceTrackIdWithReplacementTrackIdAsync(string trackId, string replacementTrackId)
        {
            return Task.Run(() =>
            {
                using var modelService = this.modelServiceFactory.Create();

                // The replacement track must already exist; if it does not, no match is changed
                // and the task completes after the warning.
                var replacementTrack = modelService.ReadTrackById(replacementTrackId);
                if (replacementTrack == null)
                {
                    this.logger.LogWarning("Could not find replacement track {ReplacementTrackId}", replacementTrackId);
                    return;
                }

                var replacementTrackApi = CoreToApi.ToTrackInfo(replacementTrack);

                // Empty placeholder so the first loop pass has a cursor to read before any page
                // has been fetched.
                var queryMatches = new AVQueryMatches(Enumerable.Empty<AVQueryMatch>(), 0, Enumerable.Empty<Facet>(), new Cursor(string.Empty));
                int queryMatchesTotalCount = 0;
                int replacedQueryMatchesCount = 0;
                do
                {
                    // Each page asks for up to 100 matches filtered to the original track id,
                    // continuing from the previous page's cursor.
                    var queryParams = new MatchesQueryParams(string.Empty, DateTime.MinValue, DateTime.MaxValue, FromToQueryType.PointQuery, string.Empty, 100, new[] { $"trackId:{trackId}" }, new Cursor(queryMatches.Cursor.Next));
                    queryMatches = modelService.GetMatches(queryParams);

                    // No matches for the track means there is nothing to replace.
                    if (queryMatches.TotalCount == 0)
                    {
                        return;
                    }

                    // The total is taken from the first page only, so the loop ends once as many
                    // matches have been re-registered as existed at the start. For example, with
                    // 250 matches and pages of 100, 100 and 50, the count reaches 250 after the
                    // third page.
                    if (queryMatchesTotalCount == 0)
                    {
                        queryMatchesTotalCount = queryMatches.TotalCount;
                    }

                    // Only the track changes: id, audio, video, review status and registration
                    // time are kept, and a null stream id becomes an empty string.
                    var replacedQueryMatches = queryMatches.Results.Select(avQueryMatch => new AVQueryMatch(avQueryMatch.Id, replacementTrackApi, avQueryMatch.Audio, avQueryMatch.Video, avQueryMatch.StreamId ?? string.Empty, avQueryMatch.ReviewStatus, avQueryMatch.RegistrationTime)).ToList();
                    // Registration is given the metadata entry DoNotPublishDownstream=true.
                    modelService.RegisterMatches(replacedQueryMatches, new Dictionary<string, string> { { "DoNotPublishDownstream", "true" } });

                    replacedQueryMatchesCount += queryMatches.Results.Count();
                    this.logger.LogInformation("Replaced track id {TrackId} with {ReplacementTrackId} in {Count}:{TotalCount} query matches", trackId, replacementTrackId, replacedQueryMatchesCount, queryMatchesTotalCount);
                }
                while (replacedQueryMatchesCount < queryMatchesTotalCount);
            });
        }

        public Task SplitAndReassignMatchesAsync(TrackInfo track, AVHashes hashes, IEnumerable<SplitRegion> splitRegions)
        {
            return Task.Run(
                async () =>
                    {
                        // Collects every split track that was actually inserted, mapped to its
                        // region. The catch block reads it to know what to delete.
                        IDictionary<TrackInfo, SplitRegion> tracks = new Dictionary<TrackInfo, SplitRegion>();
                        var modelService = this.modelServiceFactory.Create();
                        try
                        {
                            // Order matters: split tracks must exist before matches are split onto
                            // them, and the original's matches are deleted only after the split
                            // copies are registered.
                            await this.InsertTracksSplitByRegions(track, hashes, splitRegions, modelService, tracks);
                            this.RegisterMatchesForSplitTracks(track.Id, tracks, modelService);
                            var numberMatchesDeleted = modelService.DeleteMatches(new DeleteMatchesQueryParams(new[] { $"trackId:{track.Id}" }));
                            this.logger.LogInformation("Deleted {Count} matches for track {TrackId}", numberMatchesDeleted, track.Id);
                        }
                        catch (Exception ex)
                        {
                            // The exception is not rethrown, so the returned task still completes
                            // normally after cleanup.
                            this.logger.LogError(ex, "Could not split query matches for track {TrackId}", track.Id);

                            // delete created tracks and their query matches
                            foreach (var splitTrack in tracks.Keys)
                            {
                                modelService.DeleteTrack(splitTrack.Id);
                                modelService.DeleteMatches(new DeleteMatchesQueryParams(new[] { $"trackId:{splitTrack.Id}" }));
                            }
                        }
                        finally
                        {
                            modelService?.Dispose();
                        }
                    });
        }

        /// <summary>
        /// Re-registers every match of the original track as pieces spread over the inserted split
        /// tracks, paging through the matches by cursor.
        /// </summary>
        private void RegisterMatchesForSplitTracks(string id, IDictionary<TrackInfo, SplitRegion> tracks, IAVQueryMatchRegistry modelService)
        {
            // No inserted split tracks means there is nothing to split the matches onto.
            if (!tracks.Any())
            {
                return;
            }

            // Each region becomes a segment from StartsAt to StartsAt + Length; for example,
            // StartsAt 30 and Length 60 give the segment 30–90.
            var timeSegments = tracks.ToDictionary(a => a.Key, a => new TimeSegment(a.Value.StartsAt, a.Value.StartsAt + a.Value.Length));
            this.logger.LogInformation("Splitting query matches for track {TrackId} using the following timestamps [{Timestamps}]", id, string.Join(",", timeSegments.Values.ToList()));

            string cursor = string.Empty;
            int matchesCountTotal = 0, registeredCount = 0;
            do
            {
                // Pages of up to 1000 matches for the original track; the cursor starts empty and
                // advances to each page's Cursor.Next.
                var queryParams = new MatchesQueryParams(string.Empty, DateTime.MinValue, DateTime.MaxValue, FromToQueryType.PointQuery, string.Empty, 1000, new[] { $"trackId:{id}" }, new Cursor(cursor));
                var matches = modelService.GetMatches(queryParams);
                this.logger.LogInformation("Found {Count} matches for track {TrackId}", matches.TotalCount, id);
                if (matches.TotalCount == 0)
                {
                    break;
                }

                if (matchesCountTotal == 0)
                {
                    matchesCountTotal = matches.TotalCount;
                }

                var splitQueryMatches = new List<SoundFingerprinting.Query.AVQueryMatch>();
                foreach (var queryMatch in matches.Results)
                {
                    // One stored match can yield several entries, or none, depending on how it
                    // overlaps the segments. Tracks and segments are passed as parallel arrays
                    // taken from the same dictionary.
                    var splits = ApiToCore.ToAvQueryMatch(queryMatch)
                        .Split(timeSegments.Keys.ToArray(), timeSegments.Values.ToArray(), 0.4)
                        .ToList();
                    splitQueryMatches.AddRange(splits);
                }

                this.logger.LogInformation("Matches {MatchesCount} were split into {Count} entries", matches.Results.Count(), splitQueryMatches.Count());

                // Split entries are registered with empty metadata, unlike the replacement path.
                modelService.RegisterMatches(splitQueryMatches, new Dictionary<string, string>());
                cursor = matches.Cursor.Next;
                // The count is of original matches consumed, not of split entries, so it is
                // compared with the first page's total to end the loop.
                registeredCount += matches.Results.Count();
                this.logger.LogInformation("Registered ({Count}:{TotalCount}) matches for track {TrackId}", registeredCount, matchesCountTotal, id);
            }
            while (registeredCount < matchesCountTotal);
        }

        /// <summary>
        /// For each region, slices the hashes to that window and queries the store with lax vote
        /// thresholds. It skips regions that already match a track strongly and inserts the rest as
        /// new split tracks, recording each in the result.
        /// </summary>
        private async Task InsertTracksSplitByRegions(TrackInfo track, AVHashes hashes, IEnumerable<SplitRegion> splitRegions, IModelService modelService, IDictionary<TrackInfo, SplitRegion> result)
        {
            foreach (var region in splitRegions)
            {
                var (a, v) = hashes;
                // Audio or video hashes that are absent are replaced with empty hashes of that
                // media type, so the query always gets both parts.
                var avHashes = new AVHashes(a?.GetRange(region.StartsAt, (float)region.Length) ?? Hashes.GetEmpty(MediaType.Audio), v?.GetRange(region.StartsAt, (float)region.Length) ?? Hashes.GetEmpty(MediaType.Video));

                // The query runs against the same model service, so split tracks inserted for
                // earlier regions in this loop are candidates too.
                var queryResult = await QueryCommandBuilder.Instance.BuildQueryCommand().From(avHashes).WithQueryConfig(cfg =>
                                                                                                              {
                                                                                                                  cfg.Audio.ThresholdVotes = LaxThresholdVotes;
                                                                                                                  cfg.Video.ThresholdVotes = LaxThresholdVotes;
                                                                                                                  return cfg;
                                                                                                              }).UsingServices(modelService).Query();

                if (TrackIdentityCheck.AlreadyTaggedStrongCheck(queryResult, TrackCoverageThreshold, out var matchedTrackId))
                {
                    this.logger.LogInformation("Split region {SplitRegion} for track {TrackId} already tagged, matched with {MatchedTrackId}, skipping", region, track.Id, matchedTrackId);
                    continue;
                }

                var splitTrack = track.GetCleanCopy(true);
                // The original startsAt must be a round-trip ("O") timestamp. The split's start is
                // shifted by the region offset; for example, a region starting at 30 s moves it 30
                // seconds later.
                var startsAt = DateTime.ParseExact(splitTrack.MetaFields["startsAt"], "O", CultureInfo.InvariantCulture).AddSeconds(region.StartsAt);
                splitTrack.MetaFields["startsAt"] = startsAt.ToString("O");
                // Length is written with two decimals in invariant culture, for example 12.5
                // becomes "12.50".
                splitTrack.MetaFields["length"] = region.Length.ToString("0.00", CultureInfo.InvariantCulture);
                splitTrack.MetaFields["split"] = "true";

                modelService.Insert(splitTrack, avHashes);

                this.logger.LogInformation(
                    "Split track inserted into Alsavio. Original {TrackId}, Split {SplitTrackId}, Original Length {TrackLength:0.00}, Split Length {SplitTrackLength:0.00}",
                    track.Id,
                    splitTrack.Id,
                    track.GetAudioTrackLength(),
                    avHashes.Audio?.DurationInSeconds);

                // Recorded only after the insert succeeds, so cleanup removes only tracks that
                // were stored.
                result[splitTrack] = region;
            }
        }
    }
}
