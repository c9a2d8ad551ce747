/*
 * After the server starts, waits 15 seconds in the background, then asks the user service to
 * rename duplicate usernames, logging cancellation or any other failure. StartAsync reports
 * Completed at once without waiting for that work.
 */
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using System;
using System.Buffers;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users {
    public class RenameDuplicateUsernamesService : IStartupService {
        private readonly IUserService _userService;
        /// <summary>
        /// Owned by this class and used in place of the startup token. Nothing shown here ever
        /// cancels it.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public RenameDuplicateUsernamesService(IUserService userService) {
            _userService = userService;
        }
    
        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken) {
            // This is fire and forget: the method is async void, so the call returns at the first
            // await and Completed is reported before the delay ends.
            RemoveDuplicateUsernamesAsync(_cancellationTokenSource.Token);
            return Task.FromResult(StartupServiceStartResult.Completed);
        }

        /// <summary>
        /// Every exception is caught here, because an async void method gives its caller nothing to
        /// observe failures through.
        /// </summary>
        async void RemoveDuplicateUsernamesAsync(CancellationToken cancellationToken) {
            try {
                await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
                using(Profiler.NewTask("RenameDuplicateUsernamesService.RemoveDuplicateUsernames"))
                await _userService.RenameDuplicateUsernamesAsync(cancellationToken);
            } catch(OperationCanceledException) {
                ApplicationLog.WriteInfo("Renaming duplicate usernames cancelled.");
            } catch(Exception ex) {
                ApplicationLog.WriteError(ex);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken) {
            return Task.FromResult(true);
        }
    }
}
