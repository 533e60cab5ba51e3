/*
 * Carries a DateTimeOffset through protobuf as one string field, with implicit conversions both
 * ways. Formatting uses the round-trip "o" pattern under invariant culture, so the invariant parse
 * in ToDateTimeOffset recovers the same instant and offset.
 */
namespace SoundFingerprinting.Alsavio.Protocol
{
    using System;
    using System.Globalization;

    using ProtoBuf;

    /// <summary>
    /// SkipConstructor lets deserialization build the object without running a constructor, so the
    /// private one serves only FromDateTimeOffset.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public class DateTimeOffsetSurrogate
    {
        private DateTimeOffsetSurrogate(string dateTimeString)
        {
            this.DateTimeString = dateTimeString;
        }

        [ProtoMember(1)]
        public string DateTimeString { get; }

        public static implicit operator DateTimeOffsetSurrogate(DateTimeOffset value) => FromDateTimeOffset(value);

        public static implicit operator DateTimeOffset(DateTimeOffsetSurrogate value) => ToDateTimeOffset(value);

        public static DateTimeOffsetSurrogate FromDateTimeOffset(DateTimeOffset value)
        {
            return new DateTimeOffsetSurrogate(value.ToString("o", CultureInfo.InvariantCulture));
        }

        public static DateTimeOffset ToDateTimeOffset(DateTimeOffsetSurrogate value)
        {
            return DateTimeOffset.Parse(value.DateTimeString, CultureInfo.InvariantCulture);
        }
    }
}
