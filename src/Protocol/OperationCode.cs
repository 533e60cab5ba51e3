/*
 * Two-byte codes with fixed values from 1 to 15, one for each operation a request can name, from
 * Insert to ReadOriginalPoints.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    public enum OperationCode : ushort
    {
        Insert = 1,
        ReadTrackById = 2,
        GetTrackIds = 3,
        ReadHashesByTrackId = 4,
        UpdateTrack = 5,
        DeleteTrack = 6,
        Info = 7,
        Query = 8,
        QueryEfficiently = 9,
        ReadTracksByReferences = 10,
        RegisterQueryMatches = 11,
        GetMatches = 12,
        DeleteMatches = 13,
        ClusterDetails = 14,
        ReadOriginalPoints = 15
    }
}
