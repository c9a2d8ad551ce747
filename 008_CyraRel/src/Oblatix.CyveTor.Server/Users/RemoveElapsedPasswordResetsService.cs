/*
 * Removes expired password resets about once an hour, but only when the user service can edit
 * users. A one-shot timer calls the user service's removal through the scoped task runner. The
 * handler re-arms the timer after each run until StopAsync disposes it. Once stopped, the service
 * cannot be started again.
 */
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using System;
using System.Buffers;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Oblatix.CyveTor.Server.Users {
    public class RemoveElapsedPasswordResetsService : IStartupService {
        private readonly IScopedTaskRunner _scopedTaskRunner;
        private readonly IUserService _userService;
        private readonly System.Timers.Timer _timer;
        /// <summary>
        /// Set only by StopAsync. StartAsync and the handler check it so that a disposed timer is
        /// never started again.
        /// </summary>
        private bool _disposed;

        public RemoveElapsedPasswordResetsService(IScopedTaskRunner scopedTaskRunner, IUserService userService) {
            _scopedTaskRunner = scopedTaskRunner;
            _userService = userService;
            // AutoReset is off, so each Start fires the timer once. The handler restarts it, so
            // the next run begins an hour after the previous one ends and runs never overlap.
            _timer = new System.Timers.Timer(TimeSpan.FromHours(1).TotalMilliseconds) { AutoReset = false };
            _timer.Elapsed += Timer_Elapsed;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken) {
            if(_disposed) {
                throw new InvalidOperationException("Object already disposed.");
            }
            // If users cannot be edited, the timer is never started, so no removal ever runs.
            if(_userService.CanEditUsers) {
                _timer.Start();
            }
            return Task.FromResult(StartupServiceStartResult.Completed);
        }

        public Task StopAsync(CancellationToken cancellationToken) {
            if(!_disposed) {
                _disposed = true;
                _timer.Dispose();
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// This is async void because it is an event handler, so every exception is caught and
        /// logged here; no caller could observe it.
        /// </summary>
        private async void Timer_Elapsed(object sender, ElapsedEventArgs args) {
            if(_disposed) {
                return;
            }
            try {
                using(Profiler.NewTask("RemoveAllExpiredPasswordResets"))
                await _scopedTaskRunner.ExecuteAsync<IUserService>(service => service.RemoveAllExpiredPasswordResetsAsync(CancellationToken.None));
            } catch(OperationCanceledException) {
                ApplicationLog.WriteInfo("RemoveAllExpiredPasswordResets cancelled.");
            } catch(Exception ex) {
                ApplicationLog.WriteError(ex);
            } finally {
                if(!_disposed) {
                    _timer.Start();
                }
            }
        }
    }
}
