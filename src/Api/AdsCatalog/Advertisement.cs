using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api.AdsCatalog;

/// <summary>
/// Represents an Advertisement object.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class Advertisement
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Advertisement"/> class.
    /// </summary>
    /// <param name="id">Advertisement id.</param>
    /// <param name="title">Advertisement title.</param>
    /// <param name="thumbnailUrl">Thumbnail url.</param>
    /// <param name="playbackUrl">Playback url.</param>
    /// <param name="advertiser">Advertiser.</param>
    /// <param name="productAdvertiser">Product advertiser.</param>
    /// <param name="categories">Categories collection.</param>
    /// <param name="tones">Tones collection.</param>
    /// <param name="detected">Ad detection time in UTC.</param>
    public Advertisement(string id, string title, string thumbnailUrl, string playbackUrl, Advertiser advertiser, Advertiser productAdvertiser, IEnumerable<Category> categories, IEnumerable<string> tones, DateTime detected)
    {
        Id = id;
        Title = title;
        ThumbnailUrl = thumbnailUrl;
        PlaybackUrl = playbackUrl;
        Advertiser = advertiser;
        ProductAdvertiser = productAdvertiser;
        Categories = categories;
        Tones = tones;
        Detected = detected;
    }

    /// <summary>
    /// Gets ad on id.
    /// </summary>
    [Required]
    [ProtoMember(1)]
    public string Id { get; }

    /// <summary>
    /// Gets ad title.
    /// </summary>
    [Required]
    [ProtoMember(2)]
    public string Title { get; }

    /// <summary>
    /// Gets thumbnail url.
    /// </summary>
    [Required]
    [ProtoMember(3)]
    public string ThumbnailUrl { get; }

    /// <summary>
    /// Gets playback url.
    /// </summary>
    [Required]
    [ProtoMember(4)]
    public string PlaybackUrl { get; }

    /// <summary>
    /// Gets UTC time when the ad was detected.
    /// </summary>
    [Required]
    [ProtoMember(5)]
    public DateTime Detected { get; }

    /// <summary>
    /// Gets advertiser details.
    /// </summary>
    [Required]
    [ProtoMember(6)]
    public Advertiser Advertiser { get; }

    /// <summary>
    /// Gets product advertiser details.
    /// </summary>
    [Required]
    [ProtoMember(7)]
    public Advertiser ProductAdvertiser { get; }

    /// <summary>
    /// Gets ad categories.
    /// </summary>
    [Required]
    [ProtoMember(8)]
    public IEnumerable<Category> Categories { get; }

    /// <summary>
    /// Gets ad tones.
    /// </summary>
    [Required]
    [ProtoMember(9)]
    public IEnumerable<string> Tones { get; }
}
