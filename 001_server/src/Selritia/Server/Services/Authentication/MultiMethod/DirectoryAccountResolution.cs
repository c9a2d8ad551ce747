using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod {
    /// <summary>
    /// A directory lookup with the common failure handling: a missing account becomes
    /// "notFound", an unexpectedly absent status becomes a read failure, and an unreachable
    /// or erroring directory becomes a failure carrying the code surfaced in the login error.
    /// An account without a status is only returned when the provider does not check it.
    /// </summary>
    public record DirectoryAccountResolution(DirectoryAccount Account, string Error) {

        private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(30);

        public static async Task<DirectoryAccountResolution> ResolveAsync(
            IDirectoryAuthMethodProvider provider, string identifier, ILogger logger, CancellationToken cancellationToken) {
            DirectoryAccount account;
            try {
                // The linked source ends the wait on the caller's token or after 30 seconds.
                // WaitAsync stops waiting even if the provider ignores the token.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(LookupTimeout);
                account = await provider.FindByIdentifierAsync(identifier, timeout.Token)
                    .WaitAsync(timeout.Token)
                    .ConfigureAwait(false);
            } catch (Exception ex) when (!cancellationToken.IsCancellationRequested) {
                // Reached only while the caller has not cancelled, so a caller's cancellation
                // propagates instead.
                logger.LogWarning(ex, "Directory lookup of '{Identifier}' for the '{MethodType}' sign-in method failed.",
                    identifier, provider.MethodType);
                // Once the caller is ruled out, OperationCanceledException means the timeout
                // fired, hence "unreachable".
                string error = ex is DirectoryReadException read ? read.SyncError
                    : ex is OperationCanceledException ? "unreachable"
                    : "failed";
                return new DirectoryAccountResolution(null, error);
            }

            if (account == null)
                return new DirectoryAccountResolution(null, "notFound");
            // Providers that check status must return a verdict, otherwise the account is rejected
            // as unreadable.
            if (account.Verdict == null && provider.ChecksAccountStatus) {
                logger.LogWarning(
                    "The directory returned '{Identifier}' for the '{MethodType}' sign-in method without its status.",
                    identifier, provider.MethodType);
                return new DirectoryAccountResolution(null, "unreadable");
            }
            return new DirectoryAccountResolution(account, null);
        }
    }
}
