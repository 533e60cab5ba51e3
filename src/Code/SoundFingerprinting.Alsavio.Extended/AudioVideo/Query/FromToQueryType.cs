namespace SoundFingerprinting.Alsavio.AudioVideo.Query;

/// <summary>
///  How the From/To interval of a matches query is applied.
/// </summary>
public enum FromToQueryType
{
    /// <summary>
    ///  Matches registered within the interval.
    /// </summary>
    PointQuery = 0,

    /// <summary>
    ///  Matches overlapping the interval.
    /// </summary>
    RangeQuery = 1
}
