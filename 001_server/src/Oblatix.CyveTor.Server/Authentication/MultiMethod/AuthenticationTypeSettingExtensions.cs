using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

// Global setting keys for the configured sign-in system and the state of a sign-in system switch.
public static class AuthenticationTypeSettingExtensions
{
    public const string ConfiguredTypeKey = "web.authentication.type";
    public const string ResolvedTypeKey = "authenticationState.resolvedAuthenticationType";
    public const string PendingSwitchKey = "authenticationState.pendingSignInSystemSwitch";
    /// <summary>
    /// Named below PendingSwitchKey. Only this key is read to tell whether a switch is pending.
    /// </summary>
    private const string PendingSwitchPreviousTypeKey = "authenticationState.pendingSignInSystemSwitch.previousAuthenticationType";
    private const string SwitchFailureKey = "authenticationState.signInSystemSwitchFailure";

    /// <summary>
    ///   The sign-in system the user has configured.
    /// </summary>
    public static string? GetConfiguredAuthenticationType(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<string>(ConfiguredTypeKey);

    /// <summary>
    ///   The sign-in system the server was confirmed running last, or <c>null</c> when none is stored.
    /// </summary>
    public static string? GetResolvedAuthenticationType(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<string>(ResolvedTypeKey);

    /// <summary>
    /// Creates the key when absent, so this works before any type has been resolved.
    /// </summary>
    public static void SetResolvedAuthenticationType(this IGlobalAppSettingsUpdater updater, string authenticationType)
        => updater.Update(ResolvedTypeKey, authenticationType, UpdateOptions.CreateIfNotExists);

    /// <summary>
    ///   The sign-in system active before an in-flight switch, or <c>null</c> when no switch is in flight. The
    ///   switch is in flight while this value exists.
    /// </summary>
    public static string? GetPendingSignInSystemSwitchPreviousType(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<string>(PendingSwitchPreviousTypeKey);

    /// <summary>
    /// A switch counts as pending exactly when the previous-type value exists, whatever it holds.
    /// </summary>
    public static bool IsSignInSystemSwitchPending(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.GetPendingSignInSystemSwitchPreviousType() != null;

    /// <summary>
    /// Storing the previous type is what marks the switch as in flight. The key is created when
    /// absent.
    /// </summary>
    public static void SetPendingSignInSystemSwitch(this IGlobalAppSettingsUpdater updater, string previousAuthenticationType)
        => updater.Update(PendingSwitchPreviousTypeKey, previousAuthenticationType, UpdateOptions.CreateIfNotExists);

    public static void DeletePendingSignInSystemSwitch(this IGlobalAppSettingsUpdater updater)
        => updater.Delete(PendingSwitchKey, DeleteOptions.None);

    /// <summary>
    ///   The error message from the most recent failed sign-in system switch, or <c>null</c> when none is stored.
    /// </summary>
    public static string? GetSignInSystemSwitchFailure(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<string>(SwitchFailureKey);

    /// <summary>
    /// The message stays stored until DeleteSignInSystemSwitchFailure removes it. The key is
    /// created when absent.
    /// </summary>
    public static void SetSignInSystemSwitchFailure(this IGlobalAppSettingsUpdater updater, string failure)
        => updater.Update(SwitchFailureKey, failure, UpdateOptions.CreateIfNotExists);

    public static void DeleteSignInSystemSwitchFailure(this IGlobalAppSettingsUpdater updater)
        => updater.Delete(SwitchFailureKey, DeleteOptions.None);
}
