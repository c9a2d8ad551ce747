using System.Globalization;

namespace Oblatix.CyveTor.Shared.AppSettings;

public static class SettingsScopes
{
    public static SettingsScope[] Global { get; } = [SettingsScope.Global];

    /// <summary>
    /// The user's settings over the global ones.
    /// </summary>
    public static SettingsScope[] User(int userId) => [SettingsScope.Global, new SettingsScope("User", userId.ToString(CultureInfo.InvariantCulture))];
}
