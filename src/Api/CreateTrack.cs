using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SoundFingerprinting.Alsavio.Api
{
    /// <summary>
    /// Information about the track to be created.
    /// </summary>
    public class CreateTrack
    {
        /// <summary>
        /// CreateTrack class constructor.
        /// </summary>
        /// <param name="id">Track id.</param>
        /// <param name="title">Track title.</param>
        /// <param name="artist">Track artist.</param>
        /// <param name="metaFields">
        /// Additional meta fields that this track will contain.
        /// </param>
        /// <param name="mediaType">Track media type.</param>
        public CreateTrack(string id, string title, string artist, IDictionary<string, string> metaFields, MediaType mediaType)
        {
            Id = id;
            Title = title;
            Artist = artist;
            MetaFields = metaFields;
            MediaType = mediaType;
        }

        /// <summary>
        /// Default CreateTrack constructor.
        /// </summary>
        public CreateTrack() : this(string.Empty, string.Empty, string.Empty, new Dictionary<string, string>(), MediaType.Any)
        {
        }

        /// <summary>
        /// Gets or sets id of the track to be inserted.
        /// </summary>
        [Required]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets title of the track to be inserted.
        /// </summary>
        public string? Title { get; set; }

        /// <summary>
        /// Gets or sets artist of the track to be inserted.
        /// </summary>
        public string? Artist { get; set; }

        /// <summary>
        /// Gets or sets track meta fields.
        /// </summary>
        public IDictionary<string, string>? MetaFields { get; set; }

        /// <summary>
        /// Gets or sets media type of the track.
        /// </summary>
        [Required]
        public MediaType MediaType { get; set; }
    }
}
