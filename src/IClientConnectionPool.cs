/*
 * Supplies a reusable client connection per UID, picking among the given servers when it must
 * reconnect.
 */
namespace SoundFingerprinting.Alsavio
{
    using System;
    using System.Collections.Generic;

    internal interface IClientConnectionPool : IDisposable
    {
        AlsavioClientConnection GetAlsavioClientConnection(string connectionUid, IEnumerable<AlsavioServerAddress> rotationList);
    }
}
