using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api.Streams;

/// <summary>
/// Represents a TV Stream model.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class TVStream
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TVStream"/> class.
    /// </summary>
    /// <param name="stationId">Station Id.</param>
    /// <param name="stationName">Station name.</param>
    /// <param name="marketId">Market Id.</param>
    /// <param name="marketName">Market name.</param>
    /// <param name="state">State.</param>
    /// <param name="network">Network.</param>
    /// <param name="latitude">Latitude.</param>
    /// <param name="longitude">Longitude.</param>
    public TVStream(string stationId, string stationName, int marketId, string marketName, string state, string network, string latitude, string longitude)
    {
        StationId = stationId;
        MarketId = marketId;
        State = state;
        Network = network;
        Latitude = latitude;
        Longitude = longitude;
        MarketName = marketName;
        StationName = stationName;
    }

    /// <summary>
    /// Gets station Id.
    /// </summary>
    [ProtoMember(1)]
    public string StationId { get; }

    /// <summary>
    /// Gets station name.
    /// </summary>
    [ProtoMember(2)]
    public string StationName { get; }

    /// <summary>
    /// Gets market Id.
    /// </summary>
    [ProtoMember(3)]
    public int MarketId { get; }

    /// <summary>
    /// Gets market name.
    /// </summary>
    [ProtoMember(4)]
    public string MarketName { get; }

    /// <summary>
    /// Gets state.
    /// </summary>
    [ProtoMember(5)]
    public string State { get; }

    /// <summary>
    /// Gets network.
    /// </summary>
    [ProtoMember(6)]
    public string Network { get; }

    /// <summary>
    /// Gets latitude.
    /// </summary>
    [ProtoMember(7)]
    public string Latitude { get; }

    /// <summary>
    /// Gets longitude.
    /// </summary>
    [ProtoMember(8)]
    public string Longitude { get; }
}
