/*
 * One flagged user: display name, Windows username and reason group.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public record SwitchWindowsAccountCheckUser(
	string Name,
	string Username,
	// <code>notChecked</code>, <code>notConfirmed</code> or <code>blocked</code>.
	string Group
);
