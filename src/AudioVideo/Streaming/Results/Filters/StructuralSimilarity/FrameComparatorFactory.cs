/*
 * Chooses a frame comparator from the configured SSIM implementation and offers one shared factory
 * instance to callers.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters.StructuralSimilarity;

using System;

using Configuration.Frames;

internal class FrameComparatorFactory : IFrameComparatorFactory
{
    public static readonly IFrameComparatorFactory Instance = new FrameComparatorFactory();

    /// <summary>
    /// Each call builds a new comparator; NoOp ignores the config, and an Implementation value
    /// outside the four listed throws ArgumentOutOfRangeException.
    /// </summary>
    public IFrameComparator Create(StructuralSimilarityFilterConfiguration config) =>
        config.Implementation switch
        {
            SsimImplementation.NoOp => new NoOpFrameComparator(),
            SsimImplementation.Index => new StructuralSimilarityIndexDiff(config),
            SsimImplementation.Naive => new NaiveDiff(config),
            SsimImplementation.Gaussian => new GaussianDiff(config),
            _ => throw new ArgumentOutOfRangeException($"Unsupported frame comparator: {config.Implementation}")
        };
}
