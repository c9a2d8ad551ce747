/*
 * Performs a password-less S4U logon for a user principal name through the Kerberos package of the
 * local security authority, and reports the NTSTATUS, the sub-status and the SID of the account
 * whose token came back. The public LogOn opens an untrusted LSA connection and looks up the
 * Kerberos package id on it. It then hands both to the private LogOn, which builds the logon
 * message in one unmanaged block and calls LsaLogonUser. Failures to connect, to find the package
 * or to create a logon id are thrown, while a failed logon is returned as a status. The LSA
 * handle, the profile buffer, the token and the unmanaged strings are released in finally blocks,
 * whether the call succeeds, fails or throws.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Users
{
    /// <summary>
    /// Logs an account on through the Kerberos package with an S4U logon, which needs no
    /// password, and reports the logon status together with the account that answered.
    /// The token is closed right away.
    /// </summary>
    public sealed class WindowsKerberosLogon : IWindowsKerberosLogon
    {
        private const int KerbS4ULogonMessageType = 12;
        private const int NetworkLogonType = 3;
        private const string KerberosPackageName = "Kerberos";
        private const string OriginName = "CyveTor";

        /// <summary>
        /// The marshaller copies this array into the fixed eight-byte SourceName field of
        /// TokenSource, so the ASCII name must stay exactly eight bytes long.
        /// </summary>
        private static readonly byte[] TokenSourceName = System.Text.Encoding.ASCII.GetBytes("ManicTim");

        [SupportedOSPlatform("windows")]
        public WindowsKerberosLogonResult LogOn(string userPrincipalName)
        {
            // A non-zero NTSTATUS is converted to a Win32 error code and thrown, so connection
            // problems never reach the caller as a result.
            var connectStatus = LsaConnectUntrusted(out var lsaHandle);
            if (connectStatus != 0)
                throw new Win32Exception((int)LsaNtStatusToWinError(connectStatus));

            try
            {
                // If the package lookup throws, the finally block below still deregisters the
                // handle.
                var packageId = LookupKerberosPackage(lsaHandle);
                return LogOn(lsaHandle, packageId, userPrincipalName);
            }
            finally
            {
                LsaDeregisterLogonProcess(lsaHandle);
            }
        }

        [SupportedOSPlatform("windows")]
        private static WindowsKerberosLogonResult LogOn(IntPtr lsaHandle, uint packageId, string userPrincipalName)
        {
            var structureLength = Marshal.SizeOf<KerbS4ULogon>();
            // UTF-16 uses two bytes per char, and the UNICODE_STRING length is counted in bytes
            // without a terminator, so none is added.
            var clientUpnLength = userPrincipalName.Length * 2;
            var temporaryBuffer = Marshal.AllocHGlobal(structureLength + clientUpnLength);
            var originNameBuffer = Marshal.StringToHGlobalAnsi(OriginName);
            // Both start at zero so the finally block frees only what LsaLogonUser actually set.
            var returnBuffer = IntPtr.Zero;
            var token = IntPtr.Zero;

            try
            {
                var clientUpnBuffer = IntPtr.Add(temporaryBuffer, structureLength);

                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // structure to release. ClientRealm stays zeroed.
                Marshal.StructureToPtr(new KerbS4ULogon
                {
                    MessageType = KerbS4ULogonMessageType,
                    Flags = 0,
                    ClientUpn = new UnicodeString
                    {
                        Length = (ushort)clientUpnLength,
                        MaximumLength = (ushort)clientUpnLength,
                        Buffer = clientUpnBuffer
                    }
                }, temporaryBuffer, false);
                // Copies the raw UTF-16 code units directly after the structure. No terminator is
                // written, which matches the length set above.
                Marshal.Copy(userPrincipalName.ToCharArray(), 0, clientUpnBuffer, userPrincipalName.Length);

                // LSA_STRING lengths are byte counts, and the origin name is ASCII, so its char
                // count equals its byte count. The terminator is excluded.
                var originName = new LsaString
                {
                    Length = (ushort)OriginName.Length,
                    MaximumLength = (ushort)OriginName.Length,
                    Buffer = originNameBuffer
                };

                var sourceContext = new TokenSource
                {
                    SourceName = TokenSourceName
                };
                // Fills the identifier in place through the out argument. On failure the last
                // Win32 error is thrown, and the finally block still frees both buffers.
                if (!AllocateLocallyUniqueId(out sourceContext.SourceIdentifier))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // The local groups pointer is null. The profile length, logon id and quotas are
                // discarded; only the profile buffer and the token are kept so they can be
                // released.
                var status = LsaLogonUser(lsaHandle, ref originName, NetworkLogonType, packageId, temporaryBuffer,
                    (uint)(structureLength + clientUpnLength), IntPtr.Zero, ref sourceContext,
                    out returnBuffer, out _, out _, out token, out _, out var subStatus);
                // A failed logon is returned as data rather than thrown, so the caller can
                // classify the status. No SID is read in that case.
                if (status != 0)
                    return new WindowsKerberosLogonResult(status, subStatus, null);

                // Reads the SID of the account behind the token. The raw token handle is still
                // closed in the finally block below.
                using var identity = new WindowsIdentity(token);
                return new WindowsKerberosLogonResult(status, subStatus, identity.User?.Value);
            }
            finally
            {
                if (returnBuffer != IntPtr.Zero)
                    LsaFreeReturnBuffer(returnBuffer);
                if (token != IntPtr.Zero)
                    CloseHandle(token);

                // The unmanaged strings are freed last, after LsaLogonUser no longer needs the
                // memory they point to.
                Marshal.FreeHGlobal(originNameBuffer);
                Marshal.FreeHGlobal(temporaryBuffer);
            }
        }

        [SupportedOSPlatform("windows")]
        private static uint LookupKerberosPackage(IntPtr lsaHandle)
        {
            // The package name is passed to LsaLookupAuthenticationPackage as an ANSI LSA_STRING
            // whose length excludes the terminator.
            var packageName = Marshal.StringToHGlobalAnsi(KerberosPackageName);
            try
            {
                var name = new LsaString
                {
                    Length = (ushort)KerberosPackageName.Length,
                    MaximumLength = (ushort)KerberosPackageName.Length,
                    Buffer = packageName
                };

                // Any non-zero status is thrown as a Win32 error, so LogOn only ever sees a valid
                // package id.
                var status = LsaLookupAuthenticationPackage(lsaHandle, ref name, out var packageId);
                if (status != 0)
                    throw new Win32Exception((int)LsaNtStatusToWinError(status));

                return packageId;
            }
            finally
            {
                Marshal.FreeHGlobal(packageName);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct LsaString
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct TokenSource
        {
            /// <summary>
            /// A fixed eight-byte inline array. The marshaller writes exactly SizeConst bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] SourceName;
            public Luid SourceIdentifier;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct UnicodeString
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Luid
        {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Only received from LsaLogonUser and discarded.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct QuotaLimits
        {
            public IntPtr PagedPoolLimit;
            public IntPtr NonPagedPoolLimit;
            public IntPtr MinimumWorkingSetSize;
            public IntPtr MaximumWorkingSetSize;
            public IntPtr PagefileLimit;
            public long TimeLimit;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KerbS4ULogon
        {
            public int MessageType;
            public uint Flags;
            public UnicodeString ClientUpn;
            public UnicodeString ClientRealm;
        }

        /// <summary>
        /// These LSA functions return an NTSTATUS directly instead of setting the last error, which
        /// is why failures go through LsaNtStatusToWinError.
        /// </summary>
        [DllImport("secur32.dll", SetLastError = false, ExactSpelling = true)]
        private static extern uint LsaConnectUntrusted(out IntPtr lsaHandle);

        [DllImport("secur32.dll", SetLastError = false, ExactSpelling = true)]
        private static extern uint LsaLookupAuthenticationPackage(IntPtr lsaHandle, ref LsaString packageName, out uint authenticationPackage);

        [DllImport("secur32.dll", SetLastError = false, ExactSpelling = true)]
        private static extern uint LsaLogonUser(IntPtr lsaHandle, ref LsaString originName, int logonType, uint authenticationPackage,
            IntPtr authenticationInformation, uint authenticationInformationLength, IntPtr localGroups,
            ref TokenSource sourceContext, out IntPtr profileBuffer, out uint profileBufferLength,
            out Luid logonId, out IntPtr token, out QuotaLimits quotas, out uint subStatus);

        [DllImport("secur32.dll", SetLastError = false, ExactSpelling = true)]
        private static extern uint LsaFreeReturnBuffer(IntPtr buffer);

        [DllImport("secur32.dll", SetLastError = false, ExactSpelling = true)]
        private static extern uint LsaDeregisterLogonProcess(IntPtr lsaHandle);

        [DllImport("advapi32.dll", SetLastError = false, ExactSpelling = true)]
        private static extern uint LsaNtStatusToWinError(uint status);

        /// <summary>
        /// SetLastError is true here so that Marshal.GetLastWin32Error returns this call's error
        /// code.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
        private static extern bool AllocateLocallyUniqueId(out Luid luid);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
