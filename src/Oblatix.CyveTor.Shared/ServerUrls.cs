namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Addresses of the web client's pages.
/// </summary>
public static class ServerUrls
{
    /// <summary>
    /// The page that shows a message, and links back to the return address where there is one.
    /// </summary>
    public static string Message(string message, UrlMessageType messageType = UrlMessageType.Error, string? returnUrl = null) =>
        $"message?type={messageType.ToString().ToLowerInvariant()}&message={Uri.EscapeDataString(message)}"
        + (returnUrl == null ? "" : "&returnUrl=" + Uri.EscapeDataString(returnUrl));
}
