namespace SoundFingerprinting.Alsavio.AudioVideo.Query;

/// <summary>
///  How the From/To interval of a matches query is applied.
/// </summary>
public enum FromToQueryType
{
    /// <summary>
    ///  Matches that happened (their matched-at time) within the interval.
    /// </summary>
    PointQuery = 0,

    /// <summary>
    ///  Matches whose matched stretch of the stream (from their matched-at time, for their query coverage length) overlaps the interval.
    /// </summary>
    RangeQuery = 1
}
