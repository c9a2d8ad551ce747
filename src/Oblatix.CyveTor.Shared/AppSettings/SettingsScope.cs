namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Whose settings: the global scope, or a narrower one such as a user's (<c>new SettingsScope("User", id)</c>).
/// </summary>
public record SettingsScope(string Type, string Id)
{
    public static SettingsScope Global { get; } = new("Global", string.Empty);
}
