/*
 * Outcome of the Windows account check: a failure flag plus the flagged users.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public record SwitchWindowsAccountCheckResult(
	bool Failed,
	SwitchWindowsAccountCheckUser[] Users
);
