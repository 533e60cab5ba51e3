using System;

namespace SoundFingerprinting.Alsavio;

/// <summary>
/// Model service backed by an Alsavio server: tracks, hashes and query matches.
/// </summary>
public interface IAlsavioModelService : IModelService, IAVQueryMatchRegistry, IDisposable
{
}
