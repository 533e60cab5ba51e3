using SoundFingerprinting.Alsavio.Api.AdsCatalog;

namespace SoundFingerprinting.Alsavio.AdsCatalog;

/// <summary>
/// Represents an ads catalog.
/// </summary>
public interface IAdsRegistry
{
    /// <summary>
    /// Inserts an advertiser into the registry.
    /// </summary>
    /// <param name="advertiser">Advertiser to insert.</param>
    void InsertAdvertiser(Advertiser advertiser);

    /// <summary>
    /// Inserts an advertisement into the catalog.
    /// </summary>
    /// <param name="advertisement">Advertisement to insert.</param>
    void InsertAdvertisement(Advertisement advertisement);

    /// <summary>
    /// Gets an advertiser with the specified name.
    /// </summary>
    /// <param name="name">Name of the advertiser.</param>
    /// <returns>Instance of <see cref="Advertiser"/> when present in database, or <c>null</c> otherwise.</returns>
    Advertiser? GetAdvertiserByName(string name);

    /// <summary>
    /// Gets an advertiser based on the value of a host (Advertiser Website).
    /// </summary>
    /// <param name="host">Advertisers website.</param>
    /// <returns>Instance of <see cref="Advertiser"/> when present or <c>null</c> otherwise.</returns>
    Advertiser? GetAdvertiserByWebsite(string host);

    /// <summary>
    /// Gets a TV Advertisement by its id.
    /// </summary>
    /// <param name="id">Id of the Advertisement.</param>
    /// <returns>Instance of the <see cref="Advertisement"/> populated with all required information.</returns>
    Advertisement? GetTvAdvertisementById(string id);

    /// <summary>
    /// Gets a Podcast Advertisement by its id.
    /// </summary>
    /// <param name="id">Id of the Advertisement.</param>
    /// <returns>Instance of the <see cref="Advertisement"/> populated with all required information.</returns>
    Advertisement? GetPodcastAdvertisementById(string id);
}
