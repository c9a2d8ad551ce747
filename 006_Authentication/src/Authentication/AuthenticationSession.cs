/*
 * Pending login attempt: site configuration, admin and test flags, and the PKCE code verifier.
 */
using CyveTor.Server.Plugins.Jira.Settings;

namespace CyveTor.Server.Plugins.Jira.Authentication;

public record AuthenticationSession(Configuration Configuration, bool IsAdminSession, bool IsTest, string? CodeVerifier = null);
