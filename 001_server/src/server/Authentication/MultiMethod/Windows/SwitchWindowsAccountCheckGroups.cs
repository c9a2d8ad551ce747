/*
 * Holds three string keys that name Windows account check groups, compared as exact strings.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public static class SwitchWindowsAccountCheckGroups
{
    public const string Blocked = "blocked";
    public const string NotConfirmed = "notConfirmed";
    public const string NotChecked = "notChecked";
}
