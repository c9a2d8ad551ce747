using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Shared.TimeProviders;

/// <summary>
/// Makes <see cref="SettingsTimeProvider"/> use the server's global time zone, not the current tenant's, until the
/// scope is disposed; for work done for the server as a whole.
/// </summary>
public static class TimeZoneSettingsScope
{
    private static readonly AsyncLocal<bool> SingleTenant = new();

    public static bool IsSingleTenant => SingleTenant.Value;

    public static IDisposable SetSingleTenant()
    {
        var previous = SingleTenant.Value;
        SingleTenant.Value = true;
        return new Disposable(() => SingleTenant.Value = previous);
    }
}
