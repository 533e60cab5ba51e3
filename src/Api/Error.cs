using System.ComponentModel.DataAnnotations;

namespace SoundFingerprinting.Alsavio.Api;

/// <summary>
/// Class representing errors.
/// </summary>
public class Error
{
    /// <summary>
    /// Generates a error when requested resource is missing.
    /// </summary>
    /// <param name="message">Error message.</param>
    /// <returns>Error.</returns>
    public static Error ResourceMissing(string message) => new("resource_missing", message);

    /// <summary>
    /// Generates an error during api validation.
    /// </summary>
    /// <param name="message">Validation message.</param>
    /// <returns>Error.</returns>
    public static Error ValidationError(string message) => new("validation", message);

    /// <summary>
    /// Generates a generic api error.
    /// </summary>
    /// <param name="message">Error message.</param>
    /// <returns>Error.</returns>
    public static Error ApiError(string message) => new("api_error", message);

    /// <summary>
    /// Generates an integration error.
    /// </summary>
    /// <param name="message">Error message.</param>
    /// <returns>Error.</returns>
    public static Error IntegrationError(string message) => new("integration", message);

    /// <summary>
    /// Generates a not allowed error.
    /// </summary>
    /// <param name="message">Error message.</param>
    /// <returns>Error.</returns>
    public static Error NotAllowedError(string message) => new("forbidden", message);

    /// <summary>
    /// Generates a suspended account error.
    /// </summary>
    /// <returns>Error.</returns>
    public static Error SuspendedAccount() => new("forbidden", "Your account is suspended due to reached units limit, please upgrade to paid plan.");

    /// <summary>
    /// Error constructor.
    /// </summary>
    /// <param name="code">Error code.</param>
    /// <param name="message">Error message.</param>
    public Error(string code, string message)
    {
        Message = message;
        Code = code;
    }

    /// <summary>
    /// Gets an optional error code.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Gets a human readable error.
    /// </summary>
    [Required]
    public string Message { get; }
}
