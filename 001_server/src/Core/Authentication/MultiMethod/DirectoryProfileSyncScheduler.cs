/*
 * Runs a periodic directory profile sync for each directory method type, using one
 * AsyncTaskScheduler per type built from the registry at construction. Each scheduler calls
 * SyncAsync, which returns the delay to its next call: one minute, or null once cancelled. A run
 * syncs only when the effective authentication type is "MultiMethod", the method is configured,
 * and either a sync-now request is pending or IsDue judges a run due from the last run result.
 * SyncNowAsync flags the method type under a lock, then asks its scheduler to run at once and
 * waits for that run to complete; the run consumes the flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Schedules the periodic directory profile sync for each directory method when the MultiMethod method is effective.
/// </summary>
public class DirectoryProfileSyncScheduler
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromHours(1);
    /// <summary>
    /// Retry counts live only in this instance's memory.
    /// </summary>
    private const int MaxRetriesPerDay = 3;

    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly DirectoryProfileSyncService _syncService;
    private readonly AuthMethodRegistry _authMethodRegistry;
    private readonly GlobalAppSettings _appSettings;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<DirectoryProfileSyncScheduler> _logger;
    private readonly IReadOnlyDictionary<string, AsyncTaskScheduler> _taskSchedulersByMethodType;
    private readonly Lock _syncNowLock = new();
    /// <summary>
    /// Written by SyncNowAsync callers and read by scheduler runs, so every access goes through
    /// _syncNowLock.
    /// </summary>
    private readonly HashSet<string> _syncNowMethodTypes = [];
    /// <summary>
    /// For each method type, the local day of the retries and how many were used on that day.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateOnly Day, int Count)> _retriesByMethodType = new();

    public DirectoryProfileSyncScheduler(
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        DirectoryProfileSyncService syncService,
        AuthMethodRegistry authMethodRegistry,
        GlobalAppSettings appSettings,
        TimeProvider timeProvider,
        ILogger<DirectoryProfileSyncScheduler> logger)
    {
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _syncService = syncService;
        _authMethodRegistry = authMethodRegistry;
        _appSettings = appSettings;
        _timeProvider = timeProvider;
        _logger = logger;
        // The set of method types is fixed here, so a method type the registry did not return
        // makes SyncNowAsync throw on the dictionary lookup.
        _taskSchedulersByMethodType = authMethodRegistry.GetDirectoryMethodTypes()
            .ToDictionary(
                methodType => methodType,
                methodType => new AsyncTaskScheduler(cancellationToken => SyncAsync(methodType, cancellationToken)));
    }

    /// <summary>
    /// The same time is passed to every method's scheduler.
    /// </summary>
    public void Schedule(TimeSpan time)
    {
        foreach (var taskScheduler in _taskSchedulersByMethodType.Values)
        {
            taskScheduler.Schedule(time);
        }
    }

    public Task SyncNowAsync(string methodType, CancellationToken cancellationToken)
    {
        using (_syncNowLock.EnterScope())
        {
            _syncNowMethodTypes.Add(methodType);
        }

        // The flag is added before the run is requested so that the run sees it and bypasses
        // IsDue.
        return _taskSchedulersByMethodType[methodType].ScheduleNowAndWaitToComplete(cancellationToken);
    }

    public Task StopAsync()
    {
        return Task.WhenAll(_taskSchedulersByMethodType.Values
            .Select(taskScheduler => taskScheduler.StopAsync()));
    }

    private async Task<TimeSpan?> SyncAsync(string methodType, CancellationToken cancellationToken)
    {
        bool syncNow;
        using (_syncNowLock.EnterScope())
        {
            // Remove is true only when a request is pending and consumes it, so several requests
            // made before one run cause a single forced run.
            syncNow = _syncNowMethodTypes.Remove(methodType);
        }

        try
        {
            if (_effectiveAuthenticationTypeReader.Value == "MultiMethod" &&
                _authMethodRegistry.IsConfigured(methodType, _appSettings.GetSnapshotForGlobalScope()) && (syncNow || IsDue(methodType)))
            {
                await _syncService.SyncAllAsync(methodType, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error synchronizing directory profiles for method {MethodType}", methodType);
        }

        // Also returned when nothing was due, so due checks repeat every minute.
        return CheckInterval;
    }

    private bool IsDue(string methodType)
    {
        var lastRun = _syncService.GetLastRunResult(methodType);
        if (lastRun is null)
        {
            // With no recorded run, a sync is due at once.
            return true;
        }

        // After a failed run, a run is due on a later local day, or after the retry delay
        // at most MaxRetriesPerDay times a day. After a successful run, it is due on a later
        // local day, or when the run wrote no user.
        using var _ = TimeZoneSettingsScope.SetSingleTenant();
        // The scope lasts until the method returns, so this day and every GetLocalDate call below
        // use the same time zone.
        var today = _timeProvider.GetLocalToday();
        if (lastRun.Error is not null)
        {
            if (GetLocalDate(lastRun.AttemptUtcTime) < today)
            {
                return true;
            }

            // For example, after a failure at 09:00, a check at 09:59 is not due, and one at 10:00
            // is due if fewer than three retries were used today. Because of the short-circuit,
            // TryUseRetry consumes a retry only after the delay has passed. A failure from an
            // earlier local day is due without using a retry.
            return _timeProvider.GetUtcDateTimeNow() - lastRun.AttemptUtcTime >= RetryDelay && TryUseRetry(methodType, today);
        }

        // A successful run that wrote no user is due at every one-minute check. Otherwise the next
        // run waits for a later local day.
        return lastRun.WroteNoUser || GetLocalDate(lastRun.CompletedUtcTime.MustNotBeNull()) < today;
    }

    private bool TryUseRetry(string methodType, DateOnly today)
    {
        var retries = _retriesByMethodType.GetValueOrDefault(methodType);
        // A count from an earlier day is ignored, so each local day starts again at zero.
        var count = retries.Day == today ? retries.Count : 0;
        if (count >= MaxRetriesPerDay)
        {
            return false;
        }

        _retriesByMethodType[methodType] = (today, count + 1);
        return true;
    }

    private DateOnly GetLocalDate(DateTime utcTime)
    {
        // Converts to the provider's local time, which falls in the time zone scope set by IsDue.
        return DateOnly.FromDateTime(utcTime.ToLocalTime(_timeProvider));
    }
}
