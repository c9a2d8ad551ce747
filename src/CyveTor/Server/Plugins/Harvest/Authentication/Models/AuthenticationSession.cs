using CyveTor.Server.Plugins.Harvest.Settings;

namespace CyveTor.Server.Plugins.Harvest.Authentication.Models;

/// <summary>
/// A started Harvest sign-in: the app it uses, whether an administrator connects the server (else a user their own
/// account) and whether it only tests the configuration.
/// </summary>
public record AuthenticationSession(Configuration Configuration, bool IsAdminSession, bool IsTest);
