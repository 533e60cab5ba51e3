namespace SoundFingerprinting.Alsavio.Duplicates;

using System.Threading.Tasks;

using SoundFingerprinting.Data;

/// <summary>
/// Detects the regions a track is made of.
/// </summary>
public interface ISplitRegionsDetector
{
    /// <summary>
    /// Gets the split regions of a track.
    /// </summary>
    /// <param name="trackId">Track id.</param>
    /// <param name="avHashes">Hashes of the track.</param>
    /// <param name="modelService">Model service to query.</param>
    /// <param name="adLengthStrategy">Ad length strategy.</param>
    /// <returns>Split group.</returns>
    Task<SplitGroup> GetSplitRegions(string trackId, AVHashes avHashes, IModelService modelService, IAdLengthStrategy adLengthStrategy);
}
