/*
 * String constants for the two Windows account kinds, local and domain.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public static class WindowsAccountTypes
{
	public static readonly string Local = "local";

	public static readonly string Domain = "domain";
}
