using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Oblatix.CyveTor.Shared.Windows;

/// <summary>
/// What this Windows machine is joined to.
/// </summary>
public static class SharedWindowsHelper
{
    [SupportedOSPlatform("windows")]
    public static bool IsDomainJoined() => GetJoinInformation().JoinStatus == SharedWindowsFunctions.NetSetupDomainName;

    /// <summary>
    /// The NetBIOS name of the machine's domain; the machine name where it is not in a domain, as that is what
    /// qualifies its local accounts.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string GetMachineNetBiosDomain()
    {
        var (name, joinStatus) = GetJoinInformation();
        return joinStatus == SharedWindowsFunctions.NetSetupDomainName && !string.IsNullOrEmpty(name) ? name : Environment.MachineName;
    }

    [SupportedOSPlatform("windows")]
    private static (string? Name, int JoinStatus) GetJoinInformation()
    {
        var status = SharedWindowsFunctions.NetGetJoinInformation(null, out var nameBuffer, out var joinStatus);
        if (status != 0)
        {
            throw new Win32Exception((int)status);
        }

        try
        {
            return (Marshal.PtrToStringUni(nameBuffer), joinStatus);
        }
        finally
        {
            SharedWindowsFunctions.NetApiBufferFree(nameBuffer);
        }
    }
}
