namespace SoundFingerprinting.Alsavio.Api
{
    using System;
    using System.ComponentModel.DataAnnotations;

    using ProtoBuf;

    /// <summary>
    /// A/V combined query match.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public class AVQueryMatch
    {
        /// <summary>
        /// A/V match payload.
        /// </summary>
        /// <param name="audio">Audio match payload.</param>
        /// <param name="video">Video match payload.</param>
        public AVQueryMatch(
            string id,
            TrackInfo track,
            QueryMatch? audio,
            QueryMatch? video,
            string streamId,
            ReviewStatus reviewStatus,
            DateTime registrationTime)
        {
            this.Id = id;
            this.Track = track;
            this.Audio = audio;
            this.Video = video;
            this.StreamId = streamId;
            this.ReviewStatus = reviewStatus;
            this.RegistrationTime = registrationTime;
        }

        /// <summary>
        /// Query match ID.
        /// </summary>
        [ProtoMember(1)]
        [Required]
        public string Id { get; }

        /// <summary>
        /// Track info.
        /// </summary>
        [ProtoMember(2)]
        [Required]
        public TrackInfo Track { get; }

        /// <summary>
        /// Match time.
        /// </summary>
        public DateTime MatchedAt
        {
            // Not a proto member, so it is computed on each side and never sent.
            get
            {
                if (Audio is not null && Video is not null)
                {
                    // With both present, the earlier time wins and keeps the audio Kind. Audio at
                    // 10:00:05 and video at 10:00:02 give 10:00:02.
                    return new DateTime(Math.Min(Audio.MatchedAt.Ticks, Video.MatchedAt.Ticks), Audio.MatchedAt.Kind);
                }

                if (Video is not null)
                {
                    return Video.MatchedAt;
                }

                // Requires at least one of Audio or Video. With both null this throws
                // NullReferenceException.
                return Audio!.MatchedAt;
            }
        }

        /// <summary>
        /// Audio match payload.
        /// </summary>
        [ProtoMember(3)]
        public QueryMatch? Audio { get; }

        /// <summary>
        /// Video match payload.
        /// </summary>
        [ProtoMember(4)]
        public QueryMatch? Video { get; }

        /// <summary>
        /// Stream ID associated with a match.
        /// </summary>
        [ProtoMember(5)]
        public string StreamId { get; }

        /// <summary>
        /// User review status.
        /// </summary>
        [ProtoMember(6)]
        public ReviewStatus ReviewStatus { get; }

        /// <summary>
        /// Registration time.
        /// </summary>
        [ProtoMember(7)]
        public DateTime RegistrationTime { get; }

        /// <summary>
        /// Allows var (audio, video) = match.
        /// </summary>
        public void Deconstruct(out QueryMatch? audio, out QueryMatch? video)
        {
            audio = this.Audio;
            video = this.Video;
        }
    }
}
