/*
 * Finds the span between two detected frames whose length best fits a target length. When both
 * hints are set, it also favours edges near the hinted start and end. Black frames and scene
 * changes are merged in start order and every frame is paired with each later one. The lowest
 * score wins.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Data;

using System;
using System.Linq;

using Microsoft.Extensions.Logging;

using SoundFingerprinting.Data;

public record MediaSegment(double StartsAt, double Length);

public record EdgeSearchConfig(
    Configuration.Frames.BlackFramesFilterConfiguration BlackFramesFilterConfiguration,
    double SceneChangeThreshold,
    double OptimalLength,
    double StartsAtHint = 0,
    double EndsAtHint = 0);

public class EdgeSearchStrategy : IEdgeSearchStrategy
{
    /// <summary>
    /// Pairs this long or shorter, in the same units as StartsAt, are discarded.
    /// </summary>
    private const int MinCrossJoinLength = 5;
    private readonly IFFmpegFramesRetriever framesRetriever;

    public EdgeSearchStrategy(ILoggerFactory loggerFactory)
        : this(new FFmpegFramesRetriever(loggerFactory))
    {
    }

    public EdgeSearchStrategy(IFFmpegFramesRetriever framesRetriever)
    {
        this.framesRetriever = framesRetriever;
    }

    public MediaSegment? FindMediaSegmentClosestToOptimalLength(string file, EdgeSearchConfig edgeSearchConfig)
    {
        var (blackFrames, sceneChanges, frameRate) = framesRetriever.GetBlackFramesAndSceneChanges(file, edgeSearchConfig);
        // Sorting ensures a pair's second frame never starts before its first, so lengths are
        // never negative.
        var allFrames = blackFrames.Concat(sceneChanges).OrderBy(a => a.StartsAt).ToList();
        // The pair count grows with the square of the frame count. Null is returned when no pair
        // exceeds the minimum length. Because OrderBy is stable, ties keep the earlier pair.
        return allFrames
            .SelectMany((_, i) => allFrames.Skip(i + 1), (x, y) => (x, y, length: y.StartsAt - x.StartsAt, score: GetScore(x, y, edgeSearchConfig, frameRate)))
            .Where(a => a.length > MinCrossJoinLength)
            .OrderBy(tuple => tuple.score)
            .Select(tuple => new MediaSegment(tuple.x.StartsAt, tuple.length))
            .FirstOrDefault();
    }

    private static double GetScore(Frame x, Frame y, EdgeSearchConfig edgeSearchConfig, int frameRate)
    {
        double optimalLengthScore = Math.Abs((y.StartsAt - x.StartsAt) - edgeSearchConfig.OptimalLength);
        // Hints are used only when both are positive.
        if (edgeSearchConfig is null || edgeSearchConfig.StartsAtHint <= 0 || edgeSearchConfig.EndsAtHint <= 0)
        {
            return optimalLengthScore;
        }

        double lengthDifferenceWithHintedStart = Math.Abs(x.StartsAt - edgeSearchConfig.StartsAtHint);
        double lengthDifferenceWithHintedEnd = Math.Abs(y.StartsAt - edgeSearchConfig.EndsAtHint);
        double distanceComponent = Math.Max((lengthDifferenceWithHintedStart + lengthDifferenceWithHintedEnd) / 2, 1.0 / frameRate);

        // Example: optimal length 30, frames at 10 and 42, hints 10 and 40, frame rate 25 gives 2
        // * 25 + ln(1 * 25), about 53.2. The 1 / frameRate floor keeps the log term at zero or
        // above.
        return optimalLengthScore * frameRate + Math.Log(distanceComponent * frameRate);
    }
}
