/*
 * Splits and validates Windows user names of the form qualifier\name. IsMachineLocal also compares
 * the qualifier with this computer's name, ignoring case.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

// A qualified Windows user name holds the qualifier and the name, such as DOMAIN\user or HOMECOMPUTER\user.
public static class WindowsAccountName
{
    public static bool IsQualified([NotNullWhen(true)] string? username)
        => TrySplit(username, out _, out _);

    public static bool IsMachineLocal(string? username)
        => TrySplit(username, out var qualifier, out _)
           && string.Equals(qualifier, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    public static bool TrySplit(
        [NotNullWhen(true)] string? username,
        [NotNullWhen(true)] out string? domain,
        [NotNullWhen(true)] out string? name)
    {
        domain = null;
        name = null;
        if (string.IsNullOrWhiteSpace(username)) return false;

        var parts = username.Split('\\');
        if (parts.Length != 2
            || string.IsNullOrWhiteSpace(parts[0])
            || string.IsNullOrWhiteSpace(parts[1])
            || parts[0] != parts[0].Trim()
            || parts[1] != parts[1].Trim()) return false;

        domain = parts[0];
        name = parts[1];
        return true;
    }
}
