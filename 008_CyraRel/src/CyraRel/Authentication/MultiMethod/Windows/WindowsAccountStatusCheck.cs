namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

using Oblatix.CyveTor.Shared.AppSettings;

public record WindowsAccountStatusCheck(
	// <code>false</code> allows a Windows user to keep signing in although the account
	// in the directory has been disabled or its password expired, or the account cannot be found at all.
	bool IsEnabled
)
{
	/// <summary>
	/// A missing windows entry and an unset CheckAccountStatus both leave IsEnabled true.
	/// </summary>
	public static WindowsAccountStatusCheck Read(IGlobalAppSettingsSnapshot snapshot)
	{
		var windows = snapshot.GetAuthenticationMethods().GetValueOrDefault("windows");

		// On unless a setting says otherwise — a Windows account that no
		// longer exists must not keep signing in, even if the setting file
		// was written by a version that did not know the setting.
		return new WindowsAccountStatusCheck(
			IsEnabled: windows?.CheckAccountStatus ?? true);
	}
}
