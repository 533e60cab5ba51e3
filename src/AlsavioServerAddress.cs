/*
 * Host and port of one server, serialized by protobuf as members 1 and 2 and printed as host:port.
 */
namespace SoundFingerprinting.Alsavio
{
    using ProtoBuf;

    /// <summary>
    ///  Address of an Alsavio server.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public sealed record AlsavioServerAddress([property: ProtoMember(1)] string Hostname, [property: ProtoMember(2)] int Port)
    {
        public override string ToString() => $"{this.Hostname}:{this.Port}";
    }
}
