/*
 * Tracks, under one lock, the day-end job outcome per user and temporary per-tenant holds. Each
 * user keeps state for only one day. A failure starts a one-hour retry wait, and the second
 * failure marks the day processed. Tenant holds lapse an hour after they are taken.
 * InvalidateCache drops all state.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Multitenancy;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Oblatix.CyveTor.Server.DayEndJobs;

public abstract class DayEndJobState(TimeProvider timeProvider) : ICacheThings
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromHours(1);
    private static readonly TimeSpan HoldDuration = TimeSpan.FromHours(1);
    private const int MaxRunAttempts = 2;

    private readonly Lock _syncRoot = new();
    private readonly Dictionary<int, UserState> _users = [];
    // Tenant → timestamp (GetTimestamp) created when the tenant was claimed
    private readonly Dictionary<Tenant, long> _tenantsHeldSince = [];

    public bool IsTenantHeld(Tenant tenant)
    {
        lock (_syncRoot)
        {
            // Calling HoldTenant again restarts the one-hour hold from now.
            return _tenantsHeldSince.TryGetValue(tenant, out var timestamp) &&
                timeProvider.GetElapsedTime(timestamp) < HoldDuration;
        }
    }

    public void HoldTenant(Tenant tenant)
    {
        lock (_syncRoot)
        {
            _tenantsHeldSince[tenant] = timeProvider.GetTimestamp();
        }
    }

    public bool IsDone(int userId, DateOnly day)
    {
        lock (_syncRoot)
        {
            var state = Get(userId, day);
            return state is { Processed: true };
        }
    }

    protected bool IsOutOfAttempts(int userId, DateOnly day)
    {
        lock (_syncRoot)
        {
            var state = Get(userId, day);
            // True only after failures used up both attempts. Done or RunCanceled with fewer
            // failures leave this false.
            return state is { Processed: true, RunAttempts: >= MaxRunAttempts };
        }
    }

    protected bool IsCanceled(int userId, DateOnly day)
    {
        lock (_syncRoot)
        {
            var state = Get(userId, day);
            return state is { Canceled: true };
        }
    }

    public bool IsWaitingToRetry(int userId, DateOnly day)
    {
        lock (_syncRoot)
        {
            var state = Get(userId, day);
            // Only an unprocessed day whose last failure is under an hour old waits. After that, a
            // retry is allowed.
            return state is { Processed: false, LastRunTimestamp: { } timestamp } && timeProvider.GetElapsedTime(timestamp) < RetryDelay;
        }
    }

    public void Done(int userId, DateOnly day)
    {
        lock (_syncRoot)
        {
            // Keyed by user alone, so this replaces any state held for an earlier day.
            _users[userId] = (Get(userId, day) ?? new UserState(day, false, 0, null)) with { Processed = true };
        }
    }

    public void RunCanceled(int userId, DateOnly day)
    {
        lock (_syncRoot)
        {
            var state = (Get(userId, day) ?? new UserState(day, false, 0, null)) with { Processed = true, Canceled = true };
            _users[userId] = state;
        }
    }

    public void RunFailed(int userId, DateOnly day)
    {
        lock (_syncRoot)
        {
            var currentState = Get(userId, day) ?? new UserState(day, false, 0, null);
            var runAttempts = currentState.RunAttempts + 1;
            // Example: the first failure gives RunAttempts 1, Processed false and a one-hour wait.
            // The second gives RunAttempts 2 and Processed true, so IsOutOfAttempts becomes true.
            _users[userId] = currentState with
            {
                RunAttempts = runAttempts,
                LastRunTimestamp = timeProvider.GetTimestamp(),
                Processed = runAttempts >= MaxRunAttempts,
            };
        }
    }

    public void InvalidateCache()
    {
        lock (_syncRoot)
        {
            _users.Clear();
            _tenantsHeldSince.Clear();
        }
    }

    private UserState? Get(int userId, DateOnly day)
    {
        // Stored state for a different day reads as no state, so a new day starts fresh.
        return _users.TryGetValue(userId, out var state) && state.Day == day ? state : null;
    }

    private record UserState(
        DateOnly Day,
        bool Processed,
        int RunAttempts,
        long? LastRunTimestamp,
        bool Canceled = false);
}
