using System.Collections.Generic;

namespace SoundFingerprinting.Alsavio.Api
{
    /// <summary>
    /// Model required to update a track.
    /// </summary>
    public class UpdateTrack
    {
        /// <summary>
        /// UpdateTrack default constructor.
        /// </summary>
        /// <param name="title">Title of the track.</param>
        /// <param name="artist">Artist of the track.</param>
        /// <param name="metaFields">Meta fields.</param>
        public UpdateTrack(string? title = null, string? artist = null, IDictionary<string, string>? metaFields = null)
        {
            Title = title;
            Artist = artist;
            MetaFields = metaFields;
        }
        
        /// <summary>
        /// Gets or sets title of the track.
        /// </summary>
        public string? Title { get; set; }

        /// <summary>
        /// Gets or sets artist of the track.
        /// </summary>
        public string? Artist { get; set; }

        /// <summary>
        /// Gets or sets meta fields of the track.
        /// </summary>
        public IDictionary<string, string>? MetaFields { get; set; }
    }
}
