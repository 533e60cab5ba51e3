using System;
using System.Collections.Generic;
using SoundFingerprinting.DAO.Data;

namespace SoundFingerprinting.Alsavio;

/// <summary>
/// Methods that are exposed for the backwards compatibility with SoundFingerprinting.SQL version of fingerprint database.
/// </summary>
public interface IBackwardsCompatibleMethods
{
    /// <summary>
    /// Reads all tracks from the bucket.
    /// </summary>
    /// <returns>Track data that were <b>inserted</b> into the database.</returns>
    [Obsolete("Please use GetTrackIds method from the IModelService interface")]
    IEnumerable<TrackData> ReadAllTracks();
}
