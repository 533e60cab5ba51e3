using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Class representing a track saved in the database.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class TrackInfo
{
    /// <summary>
    /// Track Info constructor.
    /// </summary>
    /// <param name="id">Track id.</param>
    /// <param name="title">Track title.</param>
    /// <param name="artist">Track artist.</param>
    /// <param name="metaFields">Additional custom fields.</param>
    /// <param name="mediaType">Track media type.</param>
    /// <param name="audioTrackLength">Audio track length in seconds.</param>
    /// <param name="videoTrackLength">Video track length in seconds.</param>
    /// <param name="insertDate">Track insert date.</param>
    /// <param name="lastModifiedTime">Track last modified time.</param>
    public TrackInfo(
        string id,
        string title,
        string artist,
        IDictionary<string, string> metaFields,
        MediaType mediaType,
        double audioTrackLength,
        double videoTrackLength,
        DateTime insertDate,
        DateTime lastModifiedTime)
    {
        Id = id;
        Title = title;
        Artist = artist;
        MetaFields = metaFields ?? new Dictionary<string, string>();
        MediaType = mediaType;
        AudioTrackLength = audioTrackLength;
        VideoTrackLength = videoTrackLength;
        InsertDate = insertDate;
        LastModifiedTime = lastModifiedTime;
    }

    /// <summary>
    /// Default TrackInfo ctor.
    /// </summary>
    public TrackInfo() : this(
        string.Empty,
        string.Empty,
        string.Empty,
        new Dictionary<string, string>(),
        MediaType.Any,
        0,
        0,
        DateTime.MinValue,
        DateTime.MinValue)
    {
    }

    /// <summary>
    /// Gets id of the track.
    /// </summary>
    [Required]
    [ProtoMember(1)]
    public string Id { get; set; }

    /// <summary>
    /// Gets title of the track.
    /// </summary>
    [ProtoMember(2)]
    public string? Title { get; set; }

    /// <summary>
    /// Gets artist of the track.
    /// </summary>
    [ProtoMember(3)]
    public string? Artist { get; set; }

    /// <summary>
    /// Gets custom meta fields.
    /// </summary>
    [ProtoMember(4)]
    public IDictionary<string, string>? MetaFields { get; set; }

    /// <summary>
    /// Gets media type of the track.
    /// </summary>
    [Required]
    [ProtoMember(5)]
    public MediaType MediaType { get; set; }

    /// <summary>
    /// Gets audio track length in seconds.
    /// </summary>
    [ProtoMember(6)]
    public double AudioTrackLength { get; set; }

    /// <summary>
    /// Gets video track length in seconds.
    /// </summary>
    [ProtoMember(7)]
    public double VideoTrackLength { get; set; }

    /// <summary>
    /// Gets track insert date.
    /// </summary>
    [ProtoMember(8)]
    public DateTime InsertDate { get; set; }

    /// <summary>
    /// Gets track last modified time.
    /// </summary>
    [ProtoMember(9)]
    public DateTime LastModifiedTime { get; set; }
}
