using Microsoft.AspNetCore.Authentication;

namespace Oblatix.CyveTor.Server.Authentication;

/// <summary>
/// Reads the effective authentication type.
/// </summary>
public interface IEffectiveAuthenticationTypeReader
{
    /// <summary>
    /// The authentication type, or null when there is none.
    /// </summary>
    string? Value { get; }
}
