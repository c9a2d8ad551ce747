using CyveTor.Server.Plugins.Jira.Authentication;
using CyveTor.Server.Plugins.Jira.Authentication.Models;

namespace CyveTor.Jira.Authentication;

/// <summary>
/// The outcome of Jira's OAuth callback: the session it belongs to, the credentials, or why it failed.
/// </summary>
public record CallbackHandlerResult(AuthenticationSession? Session, JiraCredentials? Credentials, string? ErrorMessage);
