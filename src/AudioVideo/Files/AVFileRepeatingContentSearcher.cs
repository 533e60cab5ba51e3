namespace SoundFingerprinting.Alsavio.AudioVideo.Files;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using SoundFingerprinting.Audio;
using SoundFingerprinting.Builder;
using SoundFingerprinting.Configuration;
using SoundFingerprinting.Data;
using SoundFingerprinting.Alsavio;
using SoundFingerprinting.Alsavio.AudioVideo.Query;
using SoundFingerprinting.Alsavio.Duplicates;
using SoundFingerprinting.Media;
using SoundFingerprinting.Video;

using Match = SoundFingerprinting.Alsavio.Duplicates.Match;

/// <summary>
/// Finds repeating content in a stream. A match already tagged in TE is skipped. A match already
/// stored in CV reuses that match group, and only a new match is inserted into CV. Unreviewed
/// matches are also registered in the duplicate match registry.
/// </summary>
public class AVFileRepeatingContentSearcher : IAVFileRepeatingContentSearcher
{
    private readonly AVFingerprintConfiguration config;

    private const string DatePattern = "O";
    /// <summary>
    /// 0.8 means at least 80% coverage is required.
    /// </summary>
    private const double CvCoverageThreshold = 0.8;
    private const double TeCoverageThreshold = 0.8;
    private const int MatchGroupMinLength = 10;
    
    private readonly IMediaService mediaService;
    private readonly IModelService alsavioCrossValidation;
    private readonly IRepeatingContentSearcher alsavioDuplicatesDetection;
    private readonly IDuplicateMatchRegistry duplicateMatchRegistry;
    private readonly IAVMatchResolver serverMatchResolver;
    private readonly IAVQueryFingerprintService cvQueryService;
    private readonly IAVQueryFingerprintService teQueryService;
    private readonly IAdLengthStrategy adLengthStrategy;
    private readonly ILogger<AVFileRepeatingContentSearcher>? logger;

    /// <summary>
    /// HaveWeSeenIt reads MaxTracksToReturn back from this instance. The limit and its truncation
    /// warning therefore always agree.
    /// </summary>
    private static readonly DefaultAVQueryConfiguration CvQueryConfig = new()
    {
        Audio = new DefaultQueryConfiguration
        {
            PermittedGap = 5d,
            ThresholdVotes = 4,
            // Deliberately setting this really high so
            // that we can use it as a marker for potentially corrupted tracks in
            // the Cross Validation database.
            // If we get an anomaly, this is likely an indication of a degraded fingerprint database
            MaxTracksToReturn = 1000
        }
    };
    
    private static readonly DefaultAVQueryConfiguration TeQueryConfig = new()
    {
        Audio = new DefaultQueryConfiguration()
        {
            PermittedGap = 5d,
            ThresholdVotes = 4,
            // Similarly here, a significant deviation from MaxTracksToReturn might indicate
            // a problem with TE's fingerprint database
            MaxTracksToReturn = 1000
        }
    };

    /// <summary>
    /// Constructor is internal for tests so they can run without an actual fingerprint configuration & FFmpeg.
    /// </summary>
    internal AVFileRepeatingContentSearcher(
        IMediaService mediaService,
        IAVQueryFingerprintService cvQueryService,
        IAVQueryFingerprintService teQueryService,
        IRepeatingContentSearcher alsavioDuplicatesDetection,
        IDuplicateMatchRegistry duplicateMatchRegistry,
        IModelService alsavioCrossValidation,
        IAdLengthStrategy adLengthStrategy,
        AVFingerprintConfiguration config,
        ILoggerFactory? loggerFactory)
    {
        this.mediaService = mediaService;
        this.alsavioDuplicatesDetection = alsavioDuplicatesDetection;
        this.duplicateMatchRegistry = duplicateMatchRegistry;
        this.alsavioCrossValidation = alsavioCrossValidation;
        this.cvQueryService = cvQueryService;
        this.teQueryService = teQueryService;
        // The resolver fetches the full fingerprints behind a match from the same duplicates
        // detection service.
        this.serverMatchResolver = new ServerMatchResolver(alsavioDuplicatesDetection);
        this.adLengthStrategy = adLengthStrategy;
        logger = loggerFactory?.CreateLogger<AVFileRepeatingContentSearcher>();

        this.config = config;
    }

    public AVFileRepeatingContentSearcher(
        IRepeatingContentSearcher repeatingContentSearcher,
        IDuplicateMatchRegistry duplicateMatchRegistry,
        IModelService alsavioCrossValidation,
        IModelService alsavioTaggedEntries,
        AVFingerprintConfiguration config,
        ILoggerFactory? loggerFactory) : this(
        new FFmpegAudioService(loggerFactory),
        new AVQueryFingerprintService(alsavioCrossValidation, CvQueryConfig),
        new AVQueryFingerprintService(alsavioTaggedEntries, TeQueryConfig),
        repeatingContentSearcher,
        duplicateMatchRegistry,
        alsavioCrossValidation,
        new AdLengthStrategy(),
        config,
        loggerFactory)
    {
    }

    /// <summary>
    /// Searches for repeating content, indexes it, caches it and cross-validates it with TE.
    /// </summary>
    /// <param name="file">Audio file to look repeating content for</param>
    /// <param name="streamId">Stream id identifier</param>
    /// <param name="relativeTo">File start</param>
    /// <param name="mediaType">Audio or Video</param>
    /// <returns>Collection of new repeating content matches that were not in the index</returns>
    public async Task<IEnumerable<CompletedStreamMatch>> SearchRepeatingContent(string file, string streamId, DateTime relativeTo, MediaType mediaType = MediaType.Audio)
    {
        // Fingerprints the file through the configured media service, using the configured
        // fingerprint settings.
        var hashes = await FingerprintCommandBuilder.Instance
            .BuildFingerprintCommand()
            .From(file, mediaType)
            .WithFingerprintConfig(config)
            .UsingServices(mediaService)
            .Hash();

        // Stream id and start time are stamped on the hashes so that matches carry absolute stream
        // positions.
        return await SearchRepeatingContent(hashes.WithRelativeTo(relativeTo).WithStreamId(streamId));
    }

    /// <summary>
    /// Searches for repeating content, indexes it, caches it and cross-validates it with TE.
    /// </summary>
    /// <param name="avHashes">Fingerprints for audio and/or video containing stream id and relative date</param>
    /// <returns>Collection of new repeating content matches that were not in the index</returns>
    public async Task<IEnumerable<CompletedStreamMatch>> SearchRepeatingContent(AVHashes avHashes)
    {
        var (af, vf) = avHashes;
        // Audio takes precedence over video and an empty string is the fallback. Both values are
        // used only for logging.
        var streamId = af?.StreamId ?? vf?.StreamId ?? string.Empty;
        var origin = af?.Origins.FirstOrDefault() ?? vf?.Origins.FirstOrDefault() ?? string.Empty;
        
        // Null or empty hash sets are skipped. Audio groups come before video groups.
        var groups = 
            new[] { af, vf }
            .Where(hashes => !(hashes?.IsEmpty ?? true))
            .SelectMany(fingerprints => alsavioDuplicatesDetection.SearchRepeatingContent(fingerprints))
            .Select(matchGroup =>
            {
                LogInfoAboutMatchGroup(matchGroup);
                return matchGroup;
            })
            .ToList();

        var newMatches = new List<CompletedStreamMatch>();

        // Groups are processed one at a time, in order. A CV insert made for an earlier match can
        // then be seen by the CV query of a later one when both use the same store.
        foreach (var matchGroup in groups)
        {
            var newInsertedMatches = await InsertNewMatches(matchGroup);
            newMatches.AddRange(newInsertedMatches);   
        }
         
        logger?.LogInformation($"{streamId} processed {origin}.");
        return newMatches;
    }

    /// <summary>
    /// Returns only the query side of matches that were newly inserted into CV. Either side shorter
    /// than 9 s excludes the whole match.
    /// </summary>
    private async Task<IEnumerable<CompletedStreamMatch>> InsertNewMatches(MatchGroup matchGroup)
    {
        var matches = matchGroup.Matches
            .Where(m => IsOfMinLength(m.QueryMatch.Length.TotalSeconds) &&
                        IsOfMinLength(m.ResultMatch.Length.TotalSeconds))
            .ToList();

        var newMatches = new List<CompletedStreamMatch>();

        foreach (var match in matches)
        {
            var queryMatch = match.QueryMatch;
            var resultMatch = match.ResultMatch;

            var result = await ProcessMatch(queryMatch, matchGroup.MediaType);

            if (result.Inserted)
            {
                newMatches.Add(queryMatch);
            }

            // A null group id means the server fingerprints could not be used. Nothing is
            // registered in that case.
            if (result.MatchGroupId != null)
            {
                // Reviewed matches, whether tagged in TE or marked in CV, are kept out of the
                // registry. Both sides of an unreviewed match go into the same group.
                if (result.Reviewed == false)
                {
                    AddMatchToMatchGroup(queryMatch, result.MatchGroupId);
                    AddMatchToMatchGroup(resultMatch, result.MatchGroupId);
                }
            }
        }

        return newMatches;
    }
    
    /// <summary>
    /// Returns whether the match was inserted, which group it belongs to, and whether it is
    /// reviewed. TE is checked before CV, so a tagged match is never inserted into CV.
    /// </summary>
    private async Task<ProcessMatchResult> ProcessMatch(CompletedStreamMatch match, MediaType mediaType)
    {
        var resolvedServerMatch = await serverMatchResolver.Resolve(match, mediaType);
        var header = resolvedServerMatch.Audio ?? resolvedServerMatch.Video;

        if (header == null)
        {
            logger?.LogError("Returned empty hashes from the server for media type {0}", mediaType);
            return new(false, null, false);
        }

        // Trusting the origin duration of the match
        if (Math.Abs(header.DurationInSeconds - match.Length.TotalSeconds) > 2)
        {
            logger?.LogError($"RCS server did not return enough fingerprints for {match}, got " +
                             $"[{header.DurationInSeconds:0.000} sec from {header.RelativeTo:O} " +
                             $"to {header.RelativeTo.AddSeconds(header.DurationInSeconds):O} " +
                             $"on {header.StreamId}]");
            return new(false, null, false);
        }

        // Checking TE's fingerprint database to see if we have already tagged this match
        // if this is the case, no need to propagate it from Alsavio to CV
        // Cross Validation track id for this match is the same as in TE
        var teResult = teQueryService.Query(header);

        if (HaveWeTaggedIt(teResult, match, out var taggedTeMatch))
        {
            logger?.LogInformation($"We've already tagged {mediaType} match {match} as {taggedTeMatch.Track.Id}. " +
                                   $"Track coverage: {taggedTeMatch.TrackRelativeCoverage:0.00}, " +
                                   $"Query coverage: {taggedTeMatch.QueryRelativeCoverage:0.00}, " +
                                   $"Confidence: {taggedTeMatch.Confidence:0.00}. Skipping...");
            // The TE track id serves as the group id for an already tagged match.
            return new(false, taggedTeMatch.Track.Id, true);
        }

        // Checking Cross Validation fingerprint database to see if there is a match similar to this one
        // in terms of coverage and track matched (note that query time is actually not important as the client)
        // can request to tag a match multiple times.
        var cvResult = cvQueryService.Query(header);
        if (HaveWeSeenIt(cvResult, match, out var seenCvMatch))
        {
            logger?.LogInformation($"We've already saved {mediaType} match {match} to CV in match group {seenCvMatch.Track.Id}. " +
                                   $"Track coverage: {seenCvMatch.TrackRelativeCoverage:0.00}, " +
                                   $"Query coverage: {seenCvMatch.QueryRelativeCoverage:0.00}, " +
                                   $"Confidence: {seenCvMatch.Confidence:0.00}.");

            // Only a CV track that has an ad flag set counts as reviewed.
            var isReviewed = seenCvMatch.Track.GetIsAd() != null;
            if (isReviewed)
            {
                logger?.LogInformation($"Match {match} is already marked as reviewed in CV. Skipping...");
                return new(false, seenCvMatch.Track.Id, true);
            }
            
            logger?.LogInformation($"Match {match} is not yet reviewed. Adding to index...");
            return new(false, seenCvMatch.Track.Id, false);
        }

        // Finally, insert the match to CV iff new
        var track = InsertMatchToCrossValidation(match, header);

        return new(true, track.Id, false);
    }

    /// <summary>
    /// Registers the match under the group with a fresh id, unless the registry already holds a
    /// matching entry for the same stream, start and length in that group.
    /// </summary>
    private void AddMatchToMatchGroup(CompletedStreamMatch match, string matchGroupId)
    {
        // Finally, index the new match iff it's not already in the index
        var duplicateMatch = duplicateMatchRegistry.FindDuplicateMatch(match.StreamId, match.Start, match.Length.TotalSeconds, 4.0d, matchGroupId);
        if (duplicateMatch != null)
        {
            logger?.LogInformation($"Match {match} is already indexed in {matchGroupId} as {duplicateMatch}. Skipping...");
        }
        else
        {
            duplicateMatchRegistry.RegisterMatches(new[]
            {
                new DuplicateMatch(
                    Guid.NewGuid().ToString(),
                    matchGroupId,
                    match.StreamId,
                    match.Start,
                    match.Length.TotalSeconds,
                    adLengthStrategy.IsAd(match.Length.TotalSeconds))
            });
        }
    }

    private bool HaveWeSeenIt(QueryResult result, CompletedStreamMatch match, out ResultEntry? bestMatch)
    {
        bestMatch = null;
        if (!result.ContainsMatches)
        {
            logger?.LogInformation($"Search for best match in CV returned no results for {match}");
            return false;
        }

        var maxTracksToReturn = CvQueryConfig.Audio.MaxTracksToReturn;
        // Reaching the limit means results may have been cut off, so the true best entry could be
        // missing.
        if (result.ResultEntries.Count() >= maxTracksToReturn)
        {
            logger?.LogWarning(
                $"{nameof(CvQueryConfig.Audio.MaxTracksToReturn)}={maxTracksToReturn} reached while searching " +
                $"for {match} in CV. This may cause matches to end up in the wrong match group."
            );
        }

        logger?.LogInformation($"Search for best match in CV returned {result.ResultEntries.Count()} results for {match}");

        // A result is considered the best result in CV if the following are met:
        // Enough of the track is covered by the match
        // Enough of the query (stream chunk) is covered by the match
        // Descending sort by sum of the above covarages
        bestMatch
            = result.ResultEntries
                .Where(e => e.TrackRelativeCoverage >= CvCoverageThreshold)
                .Where(e => e.QueryRelativeCoverage >= CvCoverageThreshold)
                .OrderByDescending(e => e.TrackRelativeCoverage + e.QueryRelativeCoverage)
                .FirstOrDefault();

        if (bestMatch == null)
        {
            // This ranking is for the log only. Its result is never returned.
            var candidate = result.ResultEntries.OrderByDescending(e => e.TrackRelativeCoverage + e.QueryRelativeCoverage).First();
            logger?.LogInformation($"None of the CV matches passed the filter for {match}. Best candidate: {candidate.Track.Id}, " +
                                   $"Track coverage: {candidate.TrackRelativeCoverage:0.00}, " +
                                   $"Query coverage: {candidate.QueryRelativeCoverage:0.00}");

            return false;
        }

        logger?.LogInformation(
            $"Found match in CV for {match}: {bestMatch.Track.Id} " +
            $"Track coverage: {bestMatch.TrackRelativeCoverage:0.00}, " +
            $"Query coverage: {bestMatch.QueryRelativeCoverage:0.00}");
        
        return true;
    }

    private bool HaveWeTaggedIt(QueryResult result, CompletedStreamMatch match, out ResultEntry? bestMatch)
    {
        bestMatch = null;
        if (!result.ContainsMatches)
        {
            logger?.LogInformation($"Search for best match in TE returned no results for {match}");
            return false;
        }

        var maxTracksToReturn = TeQueryConfig.Audio.MaxTracksToReturn;
        if (result.ResultEntries.Count() >= maxTracksToReturn)
        {
            logger?.LogWarning(
                $"{nameof(TeQueryConfig.Audio.MaxTracksToReturn)}={maxTracksToReturn} reached while searching " +
                $"for {match} in TE. This may cause already tagged matches to be added to CV.");
        }

        logger?.LogInformation($"Search for best match in TE returned {result.ResultEntries.Count()} results for {match}");

        // A result is considered the best result in TE if the following are met:
        // Enough of the query (stream chunk) is covered by the match
        // Descending sort by sum of track and query coverage
        bestMatch
            = result.ResultEntries
                .Where(e => e.QueryRelativeCoverage >= TeCoverageThreshold)
                .OrderByDescending(e => e.TrackRelativeCoverage + e.QueryRelativeCoverage)
                .FirstOrDefault();

        if (bestMatch == null)
        {
            var candidate = result.ResultEntries.OrderByDescending(e => e.TrackRelativeCoverage + e.QueryRelativeCoverage).First();
            logger?.LogInformation($"None of the TE matches passed the filter for {match}. Best candidate: {candidate.Track.Id}, " +
                                   $"Track coverage: {candidate.TrackRelativeCoverage:0.00}, " +
                                   $"Query coverage: {candidate.QueryRelativeCoverage:0.00}");
            return false;
        }

        logger?.LogInformation($"Found match in TE for {match}: {bestMatch.Track.Id} " +
                               $"Track coverage: {bestMatch.TrackRelativeCoverage:0.00}, " +
                               $"Query coverage: {bestMatch.QueryRelativeCoverage:0.00}");
        return true;
    }

    private TrackInfo InsertMatchToCrossValidation(CompletedStreamMatch match, Hashes hashes)
    {
        // A fresh random id, so inserting the same match twice creates two CV tracks.
        var trackId = Guid.NewGuid().ToString();
        // The ISRC is the stream id, an underscore, and the start time in sortable format.
        var trackIsrc = $"{match.StreamId}_{match.Start:s}";

        // We don't yet know whether it's an ad or not
        // So we also don't know whether there is a date range for it yet
        // defining the DateRange here is scary because we don't know yet
        // what it is, hence we'll tag it for review
        var trackMetadata = new Dictionary<string, string>
        {
            ["repeatingContent"] = "true",
            ["startsAt"] = match.Start.ToString(DatePattern, CultureInfo.InvariantCulture),
            ["length"] = string.Format(CultureInfo.InvariantCulture, "{0:0.000}", match.Length.TotalSeconds),
            ["streamId"] = match.StreamId,
        };

        // A null stream id becomes an empty string in the track info.
        var track = new TrackInfo(trackId, trackIsrc, match.StreamId ?? "", trackMetadata, hashes.MediaType);

        // The hashes go into the audio slot, the video slot, or both, depending on their media
        // type flags.
        var avHashes = new AVHashes(
            hashes.MediaType.HasFlag(MediaType.Audio) ? hashes : null,
            hashes.MediaType.HasFlag(MediaType.Video) ? hashes : null);

        alsavioCrossValidation.Insert(track, avHashes);

        logger?.LogInformation($"Inserting {hashes.MediaType} Content Match {match} in Alsavio so that we don't consider it again later.");

        // We don't insert matches schedule here, because there is no need to keep them
        // while we don't know which ones are ads and which ones are not
        return track;
    }

    private void LogInfoAboutMatchGroup(MatchGroup matchGroup)
    {
        logger?.LogInformation($"{matchGroup.MediaType} MatchGroup: {matchGroup.StreamId}, StartsAt:{matchGroup.RegionStart:s}, Length: {matchGroup.Length:0.00}, Matches: {matchGroup.Matches.Count()}");
        foreach (var match in matchGroup.Matches)
        {
            logger?.LogDebug($"{matchGroup.MediaType} Match: {match}");
        }
    }

    /// <summary>
    /// Inclusive 9 s lower bound: 9.0 passes and 8.99 does not.
    /// </summary>
    private static bool IsOfMinLength(double length)
    {
        return length >= 9d;
    }
}
