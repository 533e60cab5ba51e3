namespace SoundFingerprinting.Alsavio
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using SoundFingerprinting.Data;
    using SoundFingerprinting.DAO.Data;
    using SoundFingerprinting.Alsavio.Duplicates;

    /// <summary>
    ///  Track Extensions shared functionality.
    /// </summary>
    public static class TrackExtensions
    {
        /// <summary>
        /// Public meta field keys; the internal keys below are private.
        /// </summary>
        public const string MediaUrl = "mediaUrl";

        public const string ImageUrl = "imageUrl";

        public const string TaggedFlag = "tagged";

        public const string Transcript = "transcript";

        public const string MatchType = "matchType";

        public const string Advertiser = "advertisers.0";

        public const string Categories0 = "categories.0";

        public const string AdType = "adType";

        public const string ConcatenatedFlag = "concatenated";

        public const string DuplicateLength = "length";

        public const string Split = "split";

        public const string StartsAt = "startsAt";

        public const string StreamId = "streamId";

        public const string RepeatingContent = "repeatingContent";

        private const string AudioTrackLength = "audio_TrackLength";

        private const string VideoTrackLength = "video_TrackLength";

        private const string InsertDate = "InsertDate";

        private const string AudioInsertDate = "audio_InsertDate";

        private const string VideoInsertDate = "video_InsertDate";

        private const string LastModifiedTime = "LastModifiedTime";

        private const string TrackOriginalPlaybackUrl = "originalPlaybackUrl";

        private const string AudioOriginalPointsCount = "audio_OriginalPointsCount";

        private const string VideoOriginalPointsCount = "video_OriginalPointsCount";

        private const string DoNotTag = "doNotTag";

        private const string IsArchived = "isArchived";

        /// <summary>
        /// Internal keys are restored from Api track fields and stripped from meta fields returned
        /// to the Api. An entry that yields an empty string is never written.
        /// </summary>
        private static readonly Dictionary<string, Func<Api.TrackInfo, string>> InternalKeys =
            new Dictionary<string, Func<Api.TrackInfo, string>>
            {
                { AudioTrackLength, t => string.Format(CultureInfo.InvariantCulture, "{0:0.00}", t.AudioTrackLength) },
                { VideoTrackLength, t => string.Format(CultureInfo.InvariantCulture, "{0:0.00}", t.VideoTrackLength) },
                { InsertDate, t => t.InsertDate == DateTime.MinValue ? string.Empty : string.Format("{0:O}", t.InsertDate) },
                { AudioInsertDate, t => string.Empty },
                { VideoInsertDate, t => string.Empty },
                { LastModifiedTime, t => t.LastModifiedTime == DateTime.MinValue ? string.Empty : string.Format("{0:O}", t.LastModifiedTime) },
                { TrackOriginalPlaybackUrl, t => string.Empty },
                { AudioOriginalPointsCount, t => string.Empty },
                { VideoOriginalPointsCount, t => string.Empty }
            };

        /// <summary>
        ///  Sets IsArchived property to track information.
        /// </summary>
        /// <param name="track">
        ///  Track information.
        /// </param>
        /// <param name="isArchived">
        ///  Archived or not.
        /// </param>
        public static void SetIsArchived(this TrackInfo track, bool isArchived)
        {
            // Stored as "True" or "False"; bool.TryParse reads either case.
            track.MetaFields[IsArchived] = isArchived.ToString();
        }

        /// <summary>
        ///  Tries to get archived flag.
        /// </summary>
        /// <param name="track">
        ///  Track information.
        /// </param>
        /// <param name="isArchived">
        ///  Returns whether the track is archived.
        /// </param>
        /// <returns>
        ///  True if no exception has been thrown.
        /// </returns>
        public static bool TryGetIsArchived(this TrackInfo track, out bool isArchived)
        {
            isArchived = false;
            // False when meta fields are null, the key is missing or the value is not a bool;
            // isArchived stays false then.
            return track.MetaFields?.TryGetValue(IsArchived, out var val) == true && bool.TryParse(val, out isArchived);
        }

        /// <summary>
        ///  Tries to get archived flag.
        /// </summary>
        /// <param name="track">
        ///  Track information.
        /// </param>
        /// <param name="isArchived">
        ///  Returns whether the track is archived.
        /// </param>
        /// <returns>
        ///  True if no exception has been thrown.
        /// </returns>
        public static bool TryGetIsArchived(this TrackData track, out bool isArchived)
        {
            isArchived = false;
            return track.MetaFields?.TryGetValue(IsArchived, out var val) == true && bool.TryParse(val, out isArchived);
        }

        /// <summary>
        ///  Gets restored meta fields from Api track info to internal TrackInfo structure.
        /// </summary>
        /// <param name="trackInfo">
        ///  Track Info with whether meta fields had been already set or not.
        /// </param>
        /// <returns>
        ///  Restored meta fields from Api.
        /// </returns>
        public static IDictionary<string, string> GetRestoredApiTrackMetaFields(this Api.TrackInfo trackInfo)
        {
            // Works on a copy; null meta fields give an empty dictionary.
            var metaFields = trackInfo.MetaFields?.ToDictionary(a => a.Key, a => a.Value) ?? new Dictionary<string, string>();
            foreach (var tuple in InternalKeys)
            {
                // Empty values are skipped, so an unset insert date (MinValue) leaves any existing
                // value in place.
                var value = tuple.Value(trackInfo);
                if (!string.IsNullOrEmpty(value))
                {
                    metaFields[tuple.Key] = value;
                }
            }

            return metaFields;
        }

        internal static void SetDoNotTagReason(this TrackInfo track, DoNotTagReason doNotTagReason)
        {
            // Stored as the enum name.
            track.MetaFields[DoNotTag] = $"{doNotTagReason}";
        }

        internal static bool TryGetDoNotTagReason(this TrackInfo track, out DoNotTagReason doNotTagReason)
        {
            doNotTagReason = DoNotTagReason.None;
            // Enum.TryParse also accepts numeric strings.
            return track.MetaFields.TryGetValue(DoNotTag, out var str) && Enum.TryParse(str, out doNotTagReason);
        }

        /// <summary>
        ///  Sets the length of an audio track.
        /// </summary>
        /// <param name="track">
        ///  Track Info information.
        /// </param>
        /// <param name="length">
        ///  Length of an audio track in seconds.
        /// </param>
        public static void SetAudioTrackLength(this TrackInfo track, double length)
        {
            // Two decimals, invariant culture, e.g. 12.5 becomes "12.50".
            track.MetaFields[AudioTrackLength] = string.Format(CultureInfo.InvariantCulture, "{0:0.00}", length);
        }

        /// <summary>
        ///  Gets audio track length.
        /// </summary>
        /// <param name="track">
        ///  Track Info information.
        /// </param>
        /// <returns>
        ///  Audio track length.
        /// </returns>
        public static double GetAudioTrackLength(this TrackInfo track)
        {
            // Returns 0 when the field is missing or not a number.
            return track.MetaFields.TryGetValue(AudioTrackLength, out var val) && double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var length)
                       ? length
                       : 0;
        }

        /// <summary>
        ///  Sets the length of a video track.
        /// </summary>
        /// <param name="track">
        ///  Track Info information.
        /// </param>
        /// <param name="length">
        ///  Length of a video track in seconds.
        /// </param>
        public static void SetVideoTrackLength(this TrackInfo track, double length)
        {
            track.MetaFields[VideoTrackLength] = string.Format(CultureInfo.InvariantCulture, "{0:0.00}", length);
        }

        /// <summary>
        ///  Gets video track length.
        /// </summary>
        /// <param name="track">
        ///  Track Info information.
        /// </param>
        /// <returns>
        ///  Video track length.
        /// </returns>
        public static double GetVideoTrackLength(this TrackInfo track)
        {
            return track.MetaFields.TryGetValue(VideoTrackLength, out var val) && double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var length)
                       ? length
                       : 0;
        }

        /// <summary>
        ///  Sets information about Insert Date.
        /// </summary>
        /// <param name="track">
        ///  Track Info information.
        /// </param>
        /// <param name="date">
        ///  Date of insert.
        /// </param>
        public static void SetInsertDate(this TrackInfo track, DateTime date)
        {
            // Round-trip format, so TryGetDate can parse it back exactly.
            track.MetaFields[InsertDate] = string.Format("{0:O}", date);
        }

        /// <summary>
        ///  Sets information about Insert Date.
        /// </summary>
        /// <param name="track">
        ///  Track data.
        /// </param>
        /// <param name="date">
        ///  Date of insert.
        /// </param>
        public static void SetInsertDate(this TrackData track, DateTime date)
        {
            track.MetaFields[InsertDate] = string.Format("{0:O}", date);
        }

        /// <summary>
        ///  Gets information about Insert Date.
        /// </summary>
        /// <param name="track">
        ///  Track Info information.
        /// </param>
        /// <returns>
        ///  Track insertion date.
        /// </returns>
        public static DateTime GetInsertDate(this TrackInfo track)
        {
            // Falls back to the per-media keys, then to MinValue when none parse.
            if (TryGetDate(track.MetaFields, InsertDate, out var date))
            {
                return date;
            }

            if (TryGetDate(track.MetaFields, AudioInsertDate, out date))
            {
                return date;
            }

            if (TryGetDate(track.MetaFields, VideoInsertDate, out date))
            {
                return date;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        ///  Gets information about Insert Date.
        /// </summary>
        /// <param name="track">
        ///  TrackData information.
        /// </param>
        /// <returns>
        ///  Track insertion date.
        /// </returns>
        public static DateTime GetInsertDate(this TrackData track)
        {
            if (TryGetDate(track.MetaFields, InsertDate, out var date))
            {
                return date;
            }

            if (TryGetDate(track.MetaFields, AudioInsertDate, out date))
            {
                return date;
            }

            if (TryGetDate(track.MetaFields, VideoInsertDate, out date))
            {
                return date;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        ///  Sets last modified time.
        /// </summary>
        /// <param name="track">
        ///  Track data.
        /// </param>
        /// <param name="dateTime">
        ///  Modified time.
        /// </param>
        public static void SetLastModifiedTime(this TrackData track, DateTime dateTime)
        {
            track.MetaFields[LastModifiedTime] = string.Format("{0:O}", dateTime);
        }

        /// <summary>
        ///  Sets last modified time.
        /// </summary>
        /// <param name="track">
        ///  Track info.
        /// </param>
        /// <param name="dateTime">
        ///  Modified time.
        /// </param>
        public static void SetLastModifiedTime(this TrackInfo track, DateTime dateTime)
        {
            track.MetaFields[LastModifiedTime] = string.Format("{0:O}", dateTime);
        }

        /// <summary>
        ///  Gets last modified time of the track.
        /// </summary>
        /// <param name="track">
        ///  Track info.
        /// </param>
        /// <returns>
        ///  Last modified time of the track.
        /// </returns>
        public static DateTime GetLastModifiedTime(this TrackInfo track)
        {
            if (!TryGetDate(track.MetaFields, LastModifiedTime, out var dt))
            {
                return DateTime.MinValue;
            }

            return dt;
        }

        /// <summary>
        ///  Sets video original points count.
        /// </summary>
        /// <param name="trackInfo">
        ///  Track Info.
        /// </param>
        /// <param name="originalPointsCount">
        ///  Original points count.
        /// </param>
        public static void SetVideoOriginalPointsCount(this TrackInfo trackInfo, int originalPointsCount)
        {
            trackInfo.MetaFields[VideoOriginalPointsCount] = string.Format("{0}", originalPointsCount);
        }

        /// <summary>
        ///  Gets video original points count.
        /// </summary>
        /// <param name="track">
        ///  Track track.
        /// </param>
        /// <returns>
        ///  Original points count.
        /// </returns>
        public static int GetVideoOriginalPointsCount(this TrackInfo track)
        {
            // Returns 0 when the field is missing or not an integer.
            return track.MetaFields.TryGetValue(VideoOriginalPointsCount, out var val) && int.TryParse(val, out var count)
                       ? count
                       : 0;
        }

        /// <summary>
        ///  Gets all meta fields excluding keys which are defined internally.
        /// </summary>
        /// <param name="track">
        ///  Track information.
        /// </param>
        /// <returns>
        ///  Api friendly collection of meta fields.
        /// </returns>
        public static IDictionary<string, string> GetMetaFieldsCopyExceptInternalKeysForApi(this TrackInfo track)
        {
            // Returns a new dictionary; changing it does not touch the track.
            return track.MetaFields.Where(a => !InternalKeys.ContainsKey(a.Key)).ToDictionary(a => a.Key, a => a.Value);
        }

        /// <summary>
        /// Gets all meta fields excluding keys which are defined internally.
        /// </summary>
        /// <param name="track">
        ///  Track information.
        /// </param>
        /// <returns>
        ///  Api friendly collection of meta fields.
        /// </returns>
        public static IDictionary<string, string> GetMetaFieldsCopyExceptInternalKeysForApi(this TrackData track)
        {
            return track.MetaFields.Where(a => !InternalKeys.ContainsKey(a.Key)).ToDictionary(a => a.Key, a => a.Value);
        }

        /// <summary>
        ///  Combines two tracks with same Id, taking audio and video meta fields.
        /// </summary>
        /// <param name="audio">
        ///  Guaranteed to be an audio track.
        /// </param>
        /// <param name="video">
        ///  Guaranteed to be a video track.
        /// </param>
        /// <returns>
        ///  Combined track or throws an exception.
        /// </returns>
        public static TrackInfo CombineTracks(TrackData audio, TrackData video)
        {
            // Null stays null so the other overload can return the remaining track.
            TrackInfo audioParam = null == audio
                                       ? null
                                       : new TrackInfo(
                                           audio.Id,
                                           audio.Title,
                                           audio.Artist,
                                           audio.MetaFields,
                                           MediaType.Audio);
            TrackInfo videoParam = null == video
                                       ? null
                                       : new TrackInfo(
                                           video.Id,
                                           video.Title,
                                           video.Artist,
                                           video.MetaFields,
                                           MediaType.Video);
            return CombineTracks(audioParam, videoParam);
        }

        /// <summary>
        ///  Combines two tracks with same Id, taking audio and video meta fields.
        /// </summary>
        /// <param name="audio">
        ///  Guaranteed to be an audio track.
        /// </param>
        /// <param name="video">
        ///  Guaranteed to be a video track.
        /// </param>
        /// <returns>
        ///  Combined track or throws an exception.
        /// </returns>
        public static TrackInfo CombineTracks(TrackInfo audio, TrackInfo video)
        {
            // Both null gives null; if only one is null, the other is returned unchanged.
            if (null == audio && null == video)
            {
                return null;
            }

            if (null == audio)
            {
                return video;
            }

            if (null == video)
            {
                return audio;
            }

            // Ids must match, otherwise this throws.
            if (audio.Id != video.Id)
            {
                throw new ArgumentException(@"Combining tracks is only allowed for tracks with the same ID");
            }

            TrackInfo result = new TrackInfo(audio.Id, audio.Title, audio.Artist, new Dictionary<string, string>(), MediaType.AudioAndVideo);

            // Audio length comes from the audio track; video length and points count come from the
            // video track.
            SetAudioTrackLength(result, audio.GetAudioTrackLength());
            SetVideoTrackLength(result, video.GetVideoTrackLength());
            SetVideoOriginalPointsCount(result, video.GetVideoOriginalPointsCount());

            var audioInsertDate = audio.GetInsertDate();
            var videoInsertDate = video.GetInsertDate();
            // The earliest known insert date wins and MinValue counts as unknown, e.g. unknown
            // audio and a set video date give the video date.
            result.SetInsertDate(videoInsertDate == DateTime.MinValue || (audioInsertDate != DateTime.MinValue && audioInsertDate < videoInsertDate) ? audioInsertDate : videoInsertDate);
            // The later last-modified time wins.
            result.SetLastModifiedTime(audio.GetLastModifiedTime() > video.GetLastModifiedTime() ? audio.GetLastModifiedTime() : video.GetLastModifiedTime());

            // Video fields come second, so on a shared key the video value overwrites the audio
            // one. Internal keys are excluded, so the values set above are not replaced.
            foreach (var field in audio.GetMetaFieldsCopyExceptInternalKeysForApi().Concat(video.GetMetaFieldsCopyExceptInternalKeysForApi()))
            {
                result.MetaFields[field.Key] = field.Value;
            }

            return result;
        }

        /// <summary>
        ///  Gets <see cref="TrackInfo"/> information from <see cref="TrackData"/> track structure.
        /// </summary>
        /// <param name="track">
        ///  Track data from DAO layer.
        /// </param>
        /// <param name="originalPoints">
        ///  A method which gets original points count based on a Track Id.
        /// </param>
        /// <returns>
        ///  Track Info information.
        /// </returns>
        public static TrackInfo GetTrackInfo(this TrackData track, Func<TrackData, int> originalPoints)
        {
            // Fills in missing length, points count and last-modified fields before building the
            // track.
            var metaFields = GetBackwardCompatibleMetaFieldsForStorage(track, originalPoints);
            return new TrackInfo(track.Id, track.Title, track.Artist, metaFields, track.MediaType);
        }

        /// <summary>
        ///  Checks whether the meta field is stored as part of a multi configuration.
        /// </summary>
        /// <param name="metaFieldKey">
        ///  Original meta field key.
        /// </param>
        /// <param name="escapedKey">
        ///  Escaped key without any special dotted notation indices name.NUMBER.otherName.NUMBer.
        /// </param>
        /// <param name="ordinal">
        ///  Ordinal of a field.
        /// </param>
        /// <returns>
        ///  True if the key is stored a multi configuration.
        /// </returns>
        public static bool IsMultiValuedKey(string metaFieldKey, out string escapedKey, out int ordinal)
        {
            escapedKey = metaFieldKey;
            ordinal = 0;

            // this is a multi configuration key
            var match = System.Text.RegularExpressions.Regex.Match(metaFieldKey, @"\.\d+");
            // Every ".digits" segment is removed, but the ordinal comes from the first one only,
            // e.g. "a.1.b.2" gives "a.b" and 1.
            if (match.Success)
            {
                escapedKey = System.Text.RegularExpressions.Regex.Replace(metaFieldKey, @"\.\d+", string.Empty);
                // A digit run beyond int range throws OverflowException.
                ordinal = int.Parse(match.Value.Substring(1));
                return true;
            }

            return false;
        }

        /// <summary>
        ///  Gets a copy of a track which resembles an original one without important artifacts.
        /// </summary>
        /// <param name="track">
        ///  Track information to clone.
        /// </param>
        /// <param name="generateNewGuid">
        ///  Generate new Guid.
        /// </param>
        /// <returns>
        ///  Clean copy of a track.
        /// </returns>
        public static TrackInfo GetCleanCopy(this TrackInfo track, bool generateNewGuid = true)
        {
            // Fields dropped from the copy; everything else, including startsAt and split, is
            // kept.
            var shouldNotBeContainedInNewTrack = new HashSet<string>
            {
                AudioTrackLength,
                VideoTrackLength,
                InsertDate, 
                LastModifiedTime,
                MediaUrl,
                ImageUrl,
                Transcript,
                ConcatenatedFlag,
                "concatenatedRegions",
                "partitioned",
                "partitionedRegions",
                "adjustedEdges"
            };

            var cleanMetaFields = track.MetaFields.Where(a => !shouldNotBeContainedInNewTrack.Contains(a.Key))
                                       .ToDictionary(field => field.Key, field => field.Value);

            // With generateNewGuid false, the original id is kept.
            return new TrackInfo(
                generateNewGuid ? Guid.NewGuid().ToString() : track.Id,
                track.Title,
                track.Artist,
                cleanMetaFields,
                track.MediaType);
        }

        /// <summary>
        ///  Gets multivalued values.
        /// </summary>
        /// <param name="track">
        ///  Track info collection.
        /// </param>
        /// <param name="key">
        ///  Dotted meta field key.
        /// </param>
        /// <returns>
        ///  Ordered values.
        /// </returns>
        public static IEnumerable<string> GetMultiValuedValues(TrackInfo track, string key)
        {
            // An exact key wins over indexed keys.
            if (track.MetaFields.TryGetValue(key, out string value))
            {
                return new[] { value };
            }
            
            // The key is escaped so its dots match literally, e.g. "categories" matches
            // "categories.0" but not "categories.0.x".
            var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(key) + @"\.\d+$";
            // Lazy: the filter runs when enumerated, so later meta field changes show up.
            return track.MetaFields
                .Where(kv => System.Text.RegularExpressions.Regex.Match(kv.Key, pattern).Success)
                .Select(a => a.Value);
        }

        /// <summary>
        ///  Gets meta fields for storage, which are backward compatible.
        /// </summary>
        /// <param name="trackData">
        ///  Track Data information.
        /// </param>
        /// <param name="originalPointCount">
        ///  Original point count method. This parameter is optional.
        /// </param>
        /// <returns>
        ///  Meta fields which can be then stored in repository.
        /// </returns>
        private static IDictionary<string, string> GetBackwardCompatibleMetaFieldsForStorage(
            TrackData trackData,
            Func<TrackData, int> originalPointCount)
        {
            var metaFields = trackData.MetaFields?.ToDictionary(a => a.Key, a => a.Value) ?? new Dictionary<string, string>();
            // Length is filled in only when neither length key exists; media types other than
            // video store it as audio length.
            if (!metaFields.ContainsKey(AudioTrackLength) && !metaFields.ContainsKey(VideoTrackLength))
            {
                string key;
                switch (trackData.MediaType)
                {
                    case MediaType.Audio:
                        key = AudioTrackLength;
                        break;
                    case MediaType.Video:
                        key = VideoTrackLength;
                        break;
                    default:
                        key = AudioTrackLength;
                        break;
                }

                metaFields[key] = string.Format(CultureInfo.InvariantCulture, "{0:0.00}", trackData.Length);
            }

            // originalPointCount is called only for video tracks missing the count.
            if (trackData.MediaType == MediaType.Video
                && !metaFields.ContainsKey(VideoOriginalPointsCount))
            {
                metaFields[VideoOriginalPointsCount] = originalPointCount(trackData).ToString(CultureInfo.InvariantCulture);
            }

            if (!metaFields.ContainsKey(LastModifiedTime))
            {
                // A missing last-modified time defaults to the insert date, or MinValue when none
                // is stored.
                metaFields[LastModifiedTime] = trackData.GetInsertDate().ToString("O");
            }

            return metaFields;
        }

        /// <summary>
        ///  Tries to get the data with provided key from meta fields.
        /// </summary>
        /// <param name="meta">
        ///  Meta fields.
        /// </param>
        /// <param name="key">
        ///  Key with which the value is stored as key-value.
        /// </param>
        /// <param name="dateTime">
        ///  Date.
        /// </param>
        /// <returns>
        ///  Whether invocation was successful or not.
        /// </returns>
        private static bool TryGetDate(IDictionary<string, string> meta, string key, out DateTime dateTime)
        {
            dateTime = DateTime.MinValue;
            // Only round-trip "O" values parse; the result is UTC, and values without an offset
            // are read as UTC.
            return meta.TryGetValue(key, out string date)
                   && DateTime.TryParseExact(
                       date,
                       "O",
                       CultureInfo.InvariantCulture,
                       DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                       out dateTime);
        }
    }
}
