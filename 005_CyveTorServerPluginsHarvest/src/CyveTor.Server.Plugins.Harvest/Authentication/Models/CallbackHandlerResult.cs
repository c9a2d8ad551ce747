namespace CyveTor.Server.Plugins.Harvest.Authentication.Models;

/// <summary>
/// Result of callback handler.
/// </summary>
/// <param name="Session">Authentication session.</param>
/// <param name="Tokens">Received tokens or null if there was an error.</param>
/// <param name="ErrorMessage">Error message or null if callback completed without errors.</param>
public record CallbackHandlerResult(AuthenticationSession? Session, HarvestCredentials? Tokens, string? ErrorMessage);
