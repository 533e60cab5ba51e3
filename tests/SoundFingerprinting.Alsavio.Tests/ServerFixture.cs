namespace SoundFingerprinting.Alsavio.Tests
{
    using System;

    using AlsavioServer;

    using SoundFingerprinting.Alsavio.Protocol;
    using SoundFingerprinting.Alsavio.Protocol.Security;

    /// <summary>
    ///  Starts the Alsavio server stand-in in-process on a free port of 127.0.0.1 (usable as an xunit class fixture).
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public ServerFixture()
            : this(null)
        {
        }

        public ServerFixture(Credentials credentials)
        {
            // Port 0 lets the host pick the free port. Tests then read the port actually chosen
            // through Address.
            this.Server = new AlsavioServerHost(0, credentials);
        }

        public AlsavioServerHost Server { get; }

        public AlsavioServerAddress Address => this.Server.Address;

        /// <summary>
        /// Each call builds a new AlsavioModelService with this server as its only address. The
        /// credentials and compression passed here are independent of the credentials the server
        /// was started with.
        /// </summary>
        public AlsavioModelService CreateModelService(CompressionMethod compression = CompressionMethod.None, Credentials credentials = null)
        {
            return new AlsavioModelService(new[] { this.Address }, credentials, compression);
        }

        public void Dispose() => this.Server.Dispose();
    }
}
