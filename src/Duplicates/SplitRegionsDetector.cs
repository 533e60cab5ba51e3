/*
 * Queries the model service with a track's audio/video hashes and drops results for that same
 * track or with low relative coverage. The audio parts of the kept results go to a partitioner and
 * a concatenator. Each of the two resulting lists becomes a run of back-to-back split regions,
 * whose lengths are snapped to ad lengths by the given strategy. Both region lists and the
 * filtered results are returned together as one SplitGroup.
 */
namespace SoundFingerprinting.Alsavio.Duplicates;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SoundFingerprinting.Builder;
using SoundFingerprinting.Data;
using SoundFingerprinting.Alsavio.Duplicates.Graphs;
using SoundFingerprinting.Query;

public class SplitRegionsDetector : ISplitRegionsDetector
{
    /// <summary>
    /// Coverage threshold passed to both the partitioner and the concatenator.
    /// </summary>
    private const double TeCoverageThreshold = 0.7;
    private const int QueryThresholdVotes = 3;
    /// <summary>
    /// A result is kept only if its audio or its video relative coverage is strictly above this
    /// value.
    /// </summary>
    private const double TrackRelativeCoverageThreshold = 0.2;

    private readonly IPartitionedMatchesLookupStrategy partitioner;
    private readonly IConcatenatedAdsLookupStrategy concatenator;

    /// <summary>
    /// Detect splits in a given track.
    /// </summary>
    /// <param name="partitioner">Partitioner</param>
    /// <param name="concatenator">Concatenator</param>
    public SplitRegionsDetector(
        IPartitionedMatchesLookupStrategy partitioner,
        IConcatenatedAdsLookupStrategy concatenator)
    {
        this.partitioner = partitioner;
        this.concatenator = concatenator;
    }

    public async Task<SplitGroup> GetSplitRegions(string trackId, AVHashes avHashes, IModelService modelService, IAdLengthStrategy adLengthStrategy)
    {
        var (concatenations, partitions, analyzedTracks) = await FindPartitionedConcatenatedMatches(trackId, avHashes, modelService);
        // Concatenation lengths come from the best coverage length of query and track discrete
        // coverage, while partitions use their own Length.
        var concatenation = GetRegions(
            concatenations,
            (entry) => MatchEntry.GetBestCoverageLength(adLengthStrategy, entry.Coverage.QueryDiscreteCoverageLength, entry.Coverage.TrackDiscreteCoverageLength),
            (entry) => entry.Track.Id,
            adLengthStrategy);
        var partition = GetRegions(
            partitions,
            (match) => match.Length,
            (match) => match.TrackId,
            adLengthStrategy);
        return new(trackId, concatenation, partition, analyzedTracks);
    }

    private IEnumerable<SplitRegion> GetRegions<T>(
        IEnumerable<T> entries,
        Func<T, double> getLength,
        Func<T, string> getTrackId,
        IAdLengthStrategy adLengthStrategy)
    {
        return entries.Aggregate(
                new List<SplitRegion>(),
                (acc, next) =>
                {
                    // The return value is ignored, so when a length fits no range an
                    // AdLengthStrategy sets expected to 0 and a zero-length region is still added.
                    adLengthStrategy.IsAd(getLength(next), out var expected);
                    if (!acc.Any())
                    {
                        acc.Add(new(getTrackId(next), 0, expected));
                        return acc;
                    }

                    // Each region starts at the sum of all earlier expected lengths, so expected
                    // lengths 30, 15 and 30 give starts of 0, 30 and 45.
                    acc.Add(new(getTrackId(next), acc.Sum(a => a.Length), expected));
                    return acc;
                })
            .ToArray();
    }

    private async Task<Tuple<IEnumerable<ResultEntry>, IEnumerable<PartitionedMatch>, IEnumerable<AVResultEntry>>> FindPartitionedConcatenatedMatches(string trackId, AVHashes avHashes, IModelService modelService)
    {
        // A null Audio or Video part makes its comparison false, so an entry is kept if either
        // side passes.
        var avResults = (await GetTeQueryResult(modelService, avHashes))
            .ResultEntries
            .Where(a => a.TrackId != trackId)
            .Where(avResultEntry => (avResultEntry.Audio?.TrackRelativeCoverage > TrackRelativeCoverageThreshold) || (avResultEntry.Video?.TrackRelativeCoverage > TrackRelativeCoverageThreshold))
            .ToList();
        // Only the Audio part of each kept entry is passed on, and the concatenator's out value is
        // discarded.
        var partitions = partitioner.GetPartitionedMatches(avResults.Select(a => a.Audio), TeCoverageThreshold);
        var concatenations = concatenator.GetConcatenatedParts(avResults.Select(a => a.Audio), TeCoverageThreshold, out _);
        return new(concatenations, partitions, avResults);
    }

    private static async Task<AVQueryResult> GetTeQueryResult(IModelService modelService, AVHashes avHashes)
    {
        return await QueryCommandBuilder.Instance.BuildQueryCommand()
            .From(avHashes)
            .WithQueryConfig(cfg =>
            {
                // Only the audio vote threshold is changed, and the rest of the config is returned
                // as given.
                cfg.Audio.ThresholdVotes = QueryThresholdVotes;
                return cfg;
            })
            .UsingServices(modelService)
            .Query();
    }
}
