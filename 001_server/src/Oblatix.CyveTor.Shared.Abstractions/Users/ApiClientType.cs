namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;

/// <summary>
/// Declared class of a registered API client.
/// </summary>
public enum ApiClientType
{
    /// <summary>A browser app.</summary>
    Web = 0,

    /// <summary>A desktop or mobile app.</summary>
    Native = 1,
}
