// Stands in for the SoundFingerprinting core library: the storage contract (IModelService, IQueryService).
namespace SoundFingerprinting
{
    using System.Collections.Generic;

    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.DAO;
    using SoundFingerprinting.DAO.Data;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.LCS;

    public interface IQueryService
    {
        IEnumerable<SubFingerprintData> Query(Hashes hashes, QueryConfiguration config);

        Candidates QueryEfficiently(Hashes hashes, QueryConfiguration config);

        IEnumerable<TrackData> ReadTracksByReferences(IEnumerable<IModelReference> references);
    }

    public interface IModelService : IQueryService
    {
        IEnumerable<ModelServiceInfo> Info { get; }

        void Insert(TrackInfo trackInfo, AVHashes avHashes);

        void UpdateTrack(TrackInfo trackInfo);

        void DeleteTrack(string trackId);

        TrackInfo ReadTrackById(string trackId);

        IEnumerable<string> GetTrackIds();

        AVHashes ReadHashesByTrackId(string trackId);
    }
}
