using System.Runtime.InteropServices;

namespace Oblatix.CyveTor.Shared.Windows;

/// <summary>
/// Win32 network management functions (Netapi32).
/// </summary>
public static class SharedWindowsFunctions
{
    /// <summary>
    /// NETSETUP_JOIN_STATUS of a machine joined to a domain.
    /// </summary>
    public const int NetSetupDomainName = 3;

    /// <summary>
    /// Frees a buffer that a Netapi32 function allocated.
    /// </summary>
    [DllImport("Netapi32.dll", ExactSpelling = true)]
    public static extern uint NetApiBufferFree(IntPtr buffer);

    /// <summary>
    /// The machine's domain or workgroup name (freed with <see cref="NetApiBufferFree"/>) and how it is joined.
    /// </summary>
    [DllImport("Netapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern uint NetGetJoinInformation(string? server, out IntPtr nameBuffer, out int joinStatus);
}
