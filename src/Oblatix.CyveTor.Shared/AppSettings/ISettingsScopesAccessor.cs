namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The settings scopes of the current context (e.g. the signed-in user), narrowest last; null for the global scope.
/// </summary>
public interface ISettingsScopesAccessor
{
    SettingsScope[]? Scopes { get; }
}
