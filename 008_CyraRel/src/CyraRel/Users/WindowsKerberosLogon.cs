using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// The result of one Kerberos logon, reduced to what a lookup needs of it.
/// </summary>
/// <remarks>
/// Only the status and the account the token names travel on. The account is
/// what makes a successful logon mean anything: it must be the account named.
/// </remarks>
public sealed record WindowsKerberosLogonResult(uint Status, uint SubStatus, string? SecurityIdentifier);

/// <summary>
/// Logs a principal on through an untrusted LSA connection. The token is read only for its user SID
/// and is then closed.
/// </summary>
public sealed class WindowsKerberosLogon : IWindowsKerberosLogon
{
    // From ntsecapi.h.
    private const int KerbS4ULogonMessageType = 12;
    private const int NetworkLogonType = 3;

    // The authentication package, and the origin of the logon as an ANSI string.
    private const string KerberosPackageName = "Kerberos";
    private const string OriginName = "CyveTor";

    // Eight characters, the size of TOKEN_SOURCE's name.
    private static readonly byte[] TokenSourceName = Encoding.ASCII.GetBytes("ManicTim");

    [SupportedOSPlatform("windows")]
    public WindowsKerberosLogonResult LogOn(string userPrincipalName)
    {
        // Once connected, the handle is always deregistered in the finally block, even when the
        // lookup or the logon throws.
        var status = LsaConnectUntrusted(out var handle);
        if (status != 0)
            throw new Win32Exception((int)LsaNtStatusToWinError(status));

        try
        {
            var authenticationPackage = LookupKerberosPackage(handle);
            return LogOn(handle, authenticationPackage, userPrincipalName);
        }
        finally
        {
            LsaDeregisterLogonProcess(handle);
        }
    }

    [SupportedOSPlatform("windows")]
    private static WindowsKerberosLogonResult LogOn(IntPtr handle, uint authenticationPackage, string userPrincipalName)
    {
        // The message is the header followed by the UPN's characters, in one block.
        var logonSize = Marshal.SizeOf<KerbS4ULogon>();
        var upnSize = userPrincipalName.Length * sizeof(char);

        // One block holds the header followed by the characters, and the whole block is passed as
        // the message of logonSize + upnSize bytes.
        var logon = Marshal.AllocHGlobal(logonSize + upnSize);
        var origin = Marshal.StringToHGlobalAnsi(OriginName);
        var profileBuffer = IntPtr.Zero;
        var token = IntPtr.Zero;
        try
        {
            // The UPN's Buffer points inside the same block, just past the header.
            var upn = IntPtr.Add(logon, logonSize);
            var header = new KerbS4ULogon
            {
                MessageType = KerbS4ULogonMessageType,
                Flags = 0,
                ClientUpn = new()
                {
                    Length = (ushort)upnSize,
                    MaximumLength = (ushort)upnSize,
                    Buffer = upn
                }
            };
            Marshal.StructureToPtr(header, logon, false);
            // No terminating NUL is copied, matching the Length set above.
            Marshal.Copy(userPrincipalName.ToCharArray(), 0, upn, userPrincipalName.Length);

            // The character count equals the ANSI byte count only while OriginName stays ASCII.
            var originString = new LsaString
            {
                Length = (ushort)OriginName.Length,
                MaximumLength = (ushort)OriginName.Length,
                Buffer = origin
            };
            var tokenSource = new TokenSource { SourceName = TokenSourceName };
            // A fresh LUID gives each logon its own source identifier.
            if (!AllocateLocallyUniqueId(out tokenSource.SourceIdentifier))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // Profile buffer and token are freed in the finally block whenever they were set, on
            // success or failure.
            var logonStatus = LsaLogonUser(handle, ref originString, NetworkLogonType,
                authenticationPackage, logon, (uint)(logonSize + upnSize), IntPtr.Zero,
                ref tokenSource, out profileBuffer, out _, out _, out token, out _, out var subStatus);
            // A failed logon has no token to read. The sub-status still travels back, because the
            // restriction case depends on it.
            if (logonStatus != 0)
                return new(logonStatus, subStatus, null);

            // WindowsIdentity works on its own duplicate of the handle, so the original token is
            // still closed below.
            using var identity = new WindowsIdentity(token);
            return new(logonStatus, subStatus, identity.User?.Value);
        }
        finally
        {
            // Freed only when set, because a failed logon may leave them zero.
            if (profileBuffer != IntPtr.Zero)
                LsaFreeReturnBuffer(profileBuffer);
            if (token != IntPtr.Zero)
                CloseHandle(token);
            Marshal.FreeHGlobal(origin);
            Marshal.FreeHGlobal(logon);
        }
    }

    [SupportedOSPlatform("windows")]
    private static uint LookupKerberosPackage(IntPtr handle)
    {
        // The package is looked up by its ANSI name in an LSA_STRING.
        var name = Marshal.StringToHGlobalAnsi(KerberosPackageName);
        try
        {
            var lsaName = new LsaString
            {
                Length = (ushort)KerberosPackageName.Length,
                MaximumLength = (ushort)KerberosPackageName.Length,
                Buffer = name
            };
            var status = LsaLookupAuthenticationPackage(handle, ref lsaName, out var authenticationPackage);
            if (status != 0)
                throw new Win32Exception((int)LsaNtStatusToWinError(status));

            return authenticationPackage;
        }
        finally
        {
            Marshal.FreeHGlobal(name);
        }
    }

    // ===== native functions =====

    [DllImport("secur32.dll")]
    private static extern uint LsaConnectUntrusted(out IntPtr lsaHandle);

    [DllImport("secur32.dll")]
    private static extern uint LsaLookupAuthenticationPackage(IntPtr lsaHandle, ref LsaString packageName, out uint authenticationPackage);

    [DllImport("secur32.dll")]
    private static extern uint LsaLogonUser(IntPtr lsaHandle, ref LsaString originName, int logonType,
        uint authenticationPackage, IntPtr authenticationInformation, uint authenticationInformationLength,
        IntPtr localGroups, ref TokenSource sourceContext, out IntPtr profileBuffer, out uint profileBufferLength,
        out Luid logonId, out IntPtr token, out QuotaLimits quotas, out uint subStatus);

    [DllImport("secur32.dll")]
    private static extern uint LsaFreeReturnBuffer(IntPtr buffer);

    [DllImport("secur32.dll")]
    private static extern uint LsaDeregisterLogonProcess(IntPtr lsaHandle);

    [DllImport("advapi32.dll")]
    private static extern uint LsaNtStatusToWinError(uint status);

    /// <summary>
    /// SetLastError lets GetLastWin32Error report why no LUID was allocated.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AllocateLocallyUniqueId(out Luid luid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    // ===== the marshaled forms =====

    // LSA_STRING: a length and a pointer to ANSI characters, not NUL-terminated.
    private struct LsaString
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    // UNICODE_STRING: a length and a pointer to UTF-16 characters, not NUL-terminated.
    private struct UnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    // KERB_S4U_LOGON: the Kerberos message for a logon by a principal name. The
    // UPN's characters follow the header in the same block.
    private struct KerbS4ULogon
    {
        public int MessageType;
        public uint Flags;
        public UnicodeString ClientUpn;
        public UnicodeString ClientRealm;
    }

    // TOKEN_SOURCE: the eight characters and the identifier that name the token's source.
    private struct TokenSource
    {
        /// <summary>
        /// The array must be exactly eight bytes to marshal into TOKEN_SOURCE.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] SourceName;
        public Luid SourceIdentifier;
    }

    // LUID and QUOTA_LIMITS, the latter carried for an out-parameter LsaLogonUser insists on.
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    private struct QuotaLimits
    {
        public IntPtr PagedPoolLimit;
        public IntPtr NonPagedPoolLimit;
        public IntPtr MinimumWorkingSetSize;
        public IntPtr MaximumWorkingSetSize;
        public IntPtr PagefileLimit;
        public long TimeLimit;
    }
}
