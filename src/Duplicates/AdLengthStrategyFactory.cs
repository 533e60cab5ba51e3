namespace SoundFingerprinting.Alsavio.Duplicates;

/// <summary>
///  Factory for AdEquality strategies.
/// </summary>
public static class AdLengthStrategyFactory
{
    /// <summary>
    /// Each lengths array is paired by index with the deviations array below it, and the two must
    /// be the same size. Lengths stay ascending because the strategy checks only the last range.
    /// For example, 5 with 0.1 accepts 4.9 to 5.1.
    /// </summary>
    private static readonly int[] DiscreteLengths = { 5, 10, 15, 30, 45, 60, 75, 90, 120 };
    private static readonly double[] AllowedDeviations = { 0.1, 1, 1.5, 3, 3, 5, 5, 5, 5 };

    /// <summary>
    /// Podcasts drop 5 and 10 and allow 3 to 5 seconds of deviation.
    /// </summary>
    private static readonly int[] PodcastDiscreteLengths = { 15, 30, 45, 60, 75, 90, 120 };
    private static readonly double[] PodcastAllowedDeviations = { 3, 5, 5, 5, 5, 5, 5 };

    private static readonly int[] NonChunkedDiscreteLengths = { 15, 30, 45, 60, 75, 90, 120 };
    private static readonly double[] NonChunkedAllowedDeviations = { 1.5, 3, 3, 5, 5, 5, 5 };

    /// <summary>
    /// Create an AdLength strategy instance.
    /// </summary>
    /// <returns>AdLength strategy instance</returns>
    public static IAdLengthStrategy CreateAdLengthStrategy()
    {
        return new AdLengthStrategy(DiscreteLengths, AllowedDeviations);
    }
    
    /// <summary>
    /// Create non chunked strategy instance.
    /// </summary>
    /// <returns>Non chunked Ad Length strategy instance</returns>
    public static IAdLengthStrategy CreateNonChunkedAdLengthStrategy()
    {
        return new AdLengthStrategy(NonChunkedDiscreteLengths, NonChunkedAllowedDeviations);
    }

    /// <summary>
    /// Create podcasts instance.
    /// </summary>
    /// <returns>Ad factory length for a podcast instance</returns>
    public static IAdLengthStrategy CreatedPodcastAdLengthStrategy()
    {
        return new AdLengthStrategy(PodcastDiscreteLengths, PodcastAllowedDeviations);
    }
}
