using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Hosting;

/// <summary>
/// TEMPORARY: gives the global settings scope everywhere until the users area brings in SecurityModule, whose
/// UserContextAccessor gives the signed-in user's scopes.
/// </summary>
public class GlobalSettingsScopesAccessor : ISettingsScopesAccessor
{
    public SettingsScope[]? Scopes => null;
}
