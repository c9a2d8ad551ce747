using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Reads and writes the sign-in method settings: one <see cref="AuthMethodSettings"/> block per method type under
/// <c>web.authentication.methods</c> (e.g. <c>web.authentication.methods.entra.tenantId</c>), and the type of the
/// default method in <c>web.authentication.defaultMethod</c>.
/// </summary>
public static class MultiMethodSettingsExtensions
{
    public const string MethodsKey = "web.authentication.methods";
    public const string DefaultMethodKey = "web.authentication.defaultMethod";

    /// <summary>
    /// The settings key of one value of a method's block.
    /// </summary>
    public static string MethodPath(string methodType, string key) => $"{MethodsKey}.{methodType}.{key}";

    /// <summary>
    /// The settings blocks by method type (in any letter case); a method without one is missing.
    /// </summary>
    public static IReadOnlyDictionary<string, AuthMethodSettings> GetAuthenticationMethods(this IGlobalAppSettingsSnapshot snapshot) =>
        new Dictionary<string, AuthMethodSettings>(
            snapshot.Get<Dictionary<string, AuthMethodSettings>?>(MethodsKey)?.Where(method => method.Value != null) ?? [],
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The default method type as configured, whether or not such a method exists or is offered.
    /// </summary>
    public static string? GetConfiguredDefaultAuthMethodValue(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>(DefaultMethodKey);

    public static void SetAuthMethodEnabled(this IGlobalAppSettingsUpdater updater, string methodType, bool enabled) =>
        updater.Update(MethodPath(methodType, "enabled"), enabled, UpdateOptions.Force);

    public static void SetAuthMethodAutoCreateUsers(this IGlobalAppSettingsUpdater updater, string methodType, bool autoCreateUsers) =>
        updater.Update(MethodPath(methodType, "autoCreateUsers"), autoCreateUsers, UpdateOptions.Force);

    public static void SetDefaultAuthMethod(this IGlobalAppSettingsUpdater updater, string methodType) =>
        updater.Update(DefaultMethodKey, methodType, UpdateOptions.Force);

    /// <summary>
    /// Leaves the choice to the user unless only one method is offered.
    /// </summary>
    public static void RemoveDefaultAuthMethod(this IGlobalAppSettingsUpdater updater) =>
        updater.Delete(DefaultMethodKey, DeleteOptions.None);
}
