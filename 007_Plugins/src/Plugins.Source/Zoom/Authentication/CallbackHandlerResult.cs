/*
 * Carries one callback outcome as an optional session, optional tokens and an optional error
 * message.
 */
namespace CyveTor.Server.Plugins.Zoom.Authentication;

public record CallbackHandlerResult(
   AuthenticationSession? Session,
   AuthenticationTokens? Tokens,
   string? ErrorMessage
);
