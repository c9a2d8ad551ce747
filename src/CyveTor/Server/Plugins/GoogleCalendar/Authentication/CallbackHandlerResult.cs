namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

/// <summary>
/// The outcome of Google's OAuth callback: the session it belongs to, the tokens, or why it failed.
/// </summary>
public record CallbackHandlerResult(AuthenticationSession? Session, AuthenticationTokens? Tokens, string? ErrorMessage);
