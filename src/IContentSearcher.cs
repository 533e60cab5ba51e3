using System.Collections.Generic;
using SoundFingerprinting.Data;
using SoundFingerprinting.Alsavio.Duplicates;

namespace SoundFingerprinting.Alsavio;

/// <summary>
/// Wrapper class around duplicate detector, abstracting higher level methods.
/// </summary>
public interface IContentSearcher
{
    /// <summary>
    /// Inserts a <see cref="Hashes"/> into the Insert database and queries to get all match groups.
    /// </summary>
    /// <param name="hashes">Hashes of the underlying media file.</param>
    /// <returns>An IEnumerable of <see cref="MatchGroup"/> that were present prior to the insertion of <see cref="Hashes"/>.</returns>
    IEnumerable<MatchGroup> InsertAndGetMatchGroups(Hashes hashes);
}
