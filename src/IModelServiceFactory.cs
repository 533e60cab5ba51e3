namespace SoundFingerprinting.Alsavio;

/// <summary>
/// Represents a factory which creates instances of <see cref="AlsavioModelService"/>.
/// </summary>
public interface IModelServiceFactory
{
    /// <summary>
    /// Creates a ready to use instance of <see cref="AlsavioModelService"/> model service.
    /// </summary>
    /// <returns>Ready to use instance of <see cref="AlsavioModelService"/>.</returns>
    IAlsavioModelService Create();
}
