// Stands in for the SoundFingerprinting core library: storage references and stored data (SoundFingerprinting.DAO, .DAO.Data).
namespace SoundFingerprinting.DAO
{
    using System;

    using ProtoBuf;

    [ProtoContract]
    [ProtoInclude(100, typeof(ModelReference<int>))]
    [ProtoInclude(101, typeof(ModelReference<uint>))]
    [ProtoInclude(102, typeof(ModelReference<string>))]
    [ProtoInclude(103, typeof(CompoundModelReference<int>))]
    public interface IModelReference
    {
        object Id { get; }
    }

    [ProtoContract(SkipConstructor = true)]
    public class ModelReference<T> : IModelReference, IEquatable<ModelReference<T>>
    {
        public ModelReference(T id)
        {
            this.Id = id;
        }

        [ProtoMember(1)]
        public T Id { get; private set; }

        object IModelReference.Id => this.Id;

        public bool Equals(ModelReference<T> other) => other != null && Equals(this.Id, other.Id);

        public override bool Equals(object obj) => this.Equals(obj as ModelReference<T>);

        public override int GetHashCode() => this.Id?.GetHashCode() ?? 0;

        public override string ToString() => $"{this.Id}";
    }

    [ProtoContract(SkipConstructor = true)]
    public class CompoundModelReference<T> : IModelReference, IEquatable<CompoundModelReference<T>>
    {
        public CompoundModelReference(T prefix, IModelReference reference)
        {
            this.Prefix = prefix;
            this.Reference = reference;
        }

        [ProtoMember(1)]
        public T Prefix { get; private set; }

        [ProtoMember(2)]
        public IModelReference Reference { get; private set; }

        public object Id => this.Reference?.Id;

        public bool Equals(CompoundModelReference<T> other) => other != null && Equals(this.Prefix, other.Prefix) && Equals(this.Reference, other.Reference);

        public override bool Equals(object obj) => this.Equals(obj as CompoundModelReference<T>);

        public override int GetHashCode() => HashCode.Combine(this.Prefix, this.Reference);

        public override string ToString() => $"{this.Prefix}:{this.Reference}";
    }
}

namespace SoundFingerprinting.DAO.Data
{
    using System;
    using System.Collections.Generic;

    using ProtoBuf;

    using SoundFingerprinting.Data;

    [ProtoContract(SkipConstructor = true)]
    public class TrackData
    {
        [ProtoMember(6)]
        private Dictionary<string, string> metaFields;

        public TrackData(string id, string artist, string title, double length, IModelReference trackReference, IDictionary<string, string> metaFields = null, MediaType mediaType = MediaType.Audio)
        {
            this.Id = id;
            this.Artist = artist;
            this.Title = title;
            this.Length = length;
            this.TrackReference = trackReference;
            this.metaFields = new Dictionary<string, string>(metaFields ?? new Dictionary<string, string>());
            this.MediaType = mediaType;
        }

        [ProtoMember(1)]
        public string Id { get; private set; }

        [ProtoMember(2)]
        public string Artist { get; private set; }

        [ProtoMember(3)]
        public string Title { get; private set; }

        [ProtoMember(4)]
        public double Length { get; private set; }

        [ProtoMember(5)]
        public IModelReference TrackReference { get; private set; }

        public IDictionary<string, string> MetaFields => this.metaFields ??= new Dictionary<string, string>();

        [ProtoMember(7)]
        public MediaType MediaType { get; private set; }

        public override string ToString() => $"TrackData[{this.Id}, {this.Title}, {this.Artist}, {this.Length:0.00}s, {this.MediaType}]";
    }

    [ProtoContract(SkipConstructor = true)]
    public class SubFingerprintData
    {
        [ProtoMember(1, IsPacked = true)]
        private int[] hashes;

        public SubFingerprintData(int[] hashes, uint sequenceNumber, float sequenceAt, IModelReference subFingerprintReference, IModelReference trackReference)
        {
            this.hashes = hashes;
            this.SequenceNumber = sequenceNumber;
            this.SequenceAt = sequenceAt;
            this.SubFingerprintReference = subFingerprintReference;
            this.TrackReference = trackReference;
        }

        public int[] Hashes => this.hashes ?? Array.Empty<int>();

        [ProtoMember(2)]
        public uint SequenceNumber { get; private set; }

        [ProtoMember(3)]
        public float SequenceAt { get; private set; }

        [ProtoMember(4)]
        public IModelReference SubFingerprintReference { get; private set; }

        [ProtoMember(5)]
        public IModelReference TrackReference { get; private set; }
    }

    [ProtoContract(SkipConstructor = true)]
    public class ModelServiceInfo
    {
        public ModelServiceInfo(string id, int tracksCount, int subFingerprintsCount, MediaType mediaType)
        {
            this.Id = id;
            this.TracksCount = tracksCount;
            this.SubFingerprintsCount = subFingerprintsCount;
            this.MediaType = mediaType;
        }

        [ProtoMember(1)]
        public string Id { get; private set; }

        [ProtoMember(2)]
        public int TracksCount { get; private set; }

        [ProtoMember(3)]
        public int SubFingerprintsCount { get; private set; }

        [ProtoMember(4)]
        public MediaType MediaType { get; private set; }
    }
}
