/*
 * Drops matched frames whose saved query image differs visibly from the stored original frame,
 * then rebuilds the entry's coverage from the matches that remain. Filter pairs each best-path
 * match with the query fingerprint of the same query sequence number and the original point of the
 * same track sequence number. It passes both reshaped images to the comparator chosen from
 * configuration and removes a match when any contour is reported. If nothing is removed the entry
 * is returned as is; if everything is removed it returns null.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters;

using System;
using System.Collections.Generic;
using System.Linq;

using Configuration;
using Configuration.Frames;
using SoundFingerprinting.Data;
using Alsavio.AudioVideo.Streaming.Results.Filters.StructuralSimilarity;
using Image;
using LCS;
using Microsoft.Extensions.Logging;
using OriginalPoints;
using SoundFingerprinting.Query;

/// <summary>
///  Structural similarity filter.
///
///  Filters entries that cover original file by only 1 or two main components.
///  Fixes cases where there is a block of black / white frames in the file that are similar in content, but not actually part of the file.
///
///  Requires frames to be saved during the fingerprinting step.
///  Please add <see cref="SoundFingerprinting.Configuration.Frames.OriginalPointSaveTransform"/> to your <see cref="SoundFingerprinting.Configuration.HashFrameTransformChain"/>
///  before fingerprinting the original media.
///
///  This filter significantly lowers runtime performance.
/// </summary>
public class StructuralSimilarityFilter : IResultEntryFilter
{
    private readonly ILogger<StructuralSimilarityFilter>? logger;

    private readonly IOriginalPointsReader originalPointsReader;

    private readonly IFrameComparator frameComparator;

    private readonly VideoQueryConfiguration config;

    public StructuralSimilarityFilter(IOriginalPointsReader originalPointsReader, VideoQueryConfiguration config, ILoggerFactory? loggerFactory)
    {
        logger = loggerFactory?.CreateLogger<StructuralSimilarityFilter>();

        this.originalPointsReader = originalPointsReader;
        frameComparator = FrameComparatorFactory.Instance.Create(config.StructuralSimilarityFilterConfiguration);
        this.config = config;
    }

    public ResultEntry? Filter(ResultEntry entry, IEnumerable<HashedFingerprint> queryFingerprints)
    {
        // Only contiguous matches are checked: any track gap, or a query gap that is not on the
        // edge, returns the entry unchanged without reading any frames.
        if (entry.Coverage.TrackGaps.Any() || entry.Coverage.QueryGaps.Any(a => !a.IsOnEdge))
        {
            return entry;
        }

        // Materialized once because it is scanned here and joined again below.
        var queryPoints = queryFingerprints.ToList();
        if (!queryPoints.Any(a => a.OriginalPoint.Any()))
        {
            logger?.LogWarning("No frames are store in the query fingerprints. " +
                               "Enable OriginalPointSaveTransform to store original points.");
            return entry;
        }

        if (config.StructuralSimilarityFilterConfiguration.Implementation == SsimImplementation.NoOp)
        {
            logger?.LogDebug("Query didn't request frame-by-frame comparison. Skipping.");
            return entry;
        }

        // The track sequence numbers of the best path limit which original frames are read.
        var matchedFingerprints = entry.Coverage.BestPath.ToList();
        var sequenceNumbers = matchedFingerprints.Select(mw => mw.TrackSequenceNumber).ToList();

        var originalPoints = originalPointsReader.ReadOriginalPoints(entry.Track.Id, MediaType.Video,
            sequenceNumbers).ToList();

        if (!originalPoints.Any())
        {
            return entry;
        }

        // Matches that lack a query frame or an original frame fall out of the joins and are
        // therefore kept; the list is built before AsParallel so the costly comparisons run in
        // parallel over a fixed set.
        var removedFrames = queryPoints.Join(matchedFingerprints, query => query.SequenceNumber,
                m => m.QuerySequenceNumber, Tuple.Create)
            .Join(originalPoints, qm => qm.Item2.TrackSequenceNumber, o => o.SequenceNumber,
                (qm, o) => Tuple.Create(qm.Item1, qm.Item2, o))
            .ToList()
            .AsParallel()
            .Where(qmo => HasContours(qmo.Item1, qmo.Item3))
            .Select(qmo => qmo.Item2)
            .ToList();

        if (!removedFrames.Any())
        {
            return entry; // no need to filter
        }

        var newBestPath = matchedFingerprints.Except(removedFrames).ToList();
        if (!newBestPath.Any())
        {
            // Every matched frame was rejected, so the whole entry is discarded.
            return null;
        }

        // Score and MatchedAt are carried over; only the coverage is recomputed from the surviving
        // path, taking the first coverage returned.
        Coverage coverage = newBestPath.GetCoverages(config.QueryPathReconstructionStrategy, entry.QueryLength,
            entry.Coverage.TrackLength, config.FingerprintConfiguration.FingerprintLengthInSeconds,
            config.PermittedGap).First();
        return new ResultEntry(entry.Track, entry.Score, entry.MatchedAt, coverage);
    }

    /// <summary>
    /// A single contour is enough to reject the frame pair.
    /// </summary>
    private bool HasContours(HashedFingerprint queryPoint, OriginalPoint originalPoint) => FindContours(queryPoint, originalPoint).Any();

    private IEnumerable<Contour> FindContours(HashedFingerprint queryPoint, OriginalPoint originalPoint)
    {
        // Both frames are stored as flat buffers shaped like the hashing image, so they are
        // reshaped to Height rows by Width columns.
        var hashConfig = config.FingerprintConfiguration.HashingConfig;
        var rows = hashConfig.Height;
        var cols = hashConfig.Width;

        byte[][] imageQuery = RowCols2Image(queryPoint.OriginalPoint, rows, cols);
        byte[][] image = RowCols2Image(originalPoint.Data, rows, cols);

        return frameComparator.FindContours(imageQuery, image).Contours;
    }

    /// <summary>
    /// Copies row-major data one row at a time; for rows 2 and cols 3, bytes 0 to 2 form row 0 and
    /// bytes 3 to 5 form row 1.
    /// </summary>
    private static byte[][] RowCols2Image(byte[] image, int rows, int cols)
    {
        byte[][] img = new byte[rows][];
        for (var row = 0; row < rows; row++)
        {
            img[row] = new byte[cols];
            Buffer.BlockCopy(image, row * cols, img[row], 0, cols);
        }

        return img;
    }
}
