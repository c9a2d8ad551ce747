/*
 * Converts a directory account state to and from its stored record form, identified by an id that
 * joins the method type and external key with a slash. Create copies every field into the record,
 * and CreateDirectoryAccountState copies them back, marking each time as UTC.
 */
using System;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// The stored directory account state of a directory identity: its last sync attempt and result,
/// and its account status.
/// </summary>
public record DirectoryAccountStateDocument(
    string MethodType,
    string ExternalKey,
    DateTime? LastSyncAttemptUtcTime,
    DateTime? LastSyncUtcTime,
    string? LastSyncError,
    string AccountStatus,
    string? AccountStatusReason,
    DateTime? AccountStatusChangedUtcTime,
    RandomSequence Timestamp,
    DateTime UpdatedUtcTime)
{
    public static string CreateId(string methodType, string externalKey)
    {
        return methodType + "/" + externalKey;
    }

    /// <summary>
    /// Splits at the first slash, so the external key may contain slashes but the method type may
    /// not; for example "entra/a/b" gives ("entra", "a/b"). An id without a slash makes Substring
    /// throw.
    /// </summary>
    public static (string MethodType, string ExternalKey) ParseId(string id)
    {
        var separatorIndex = id.IndexOf('/');
        return (id.Substring(0, separatorIndex), id.Substring(separatorIndex + 1));
    }

    public static DirectoryAccountStateDocument Create(DirectoryAccountState state)
    {
        return new DirectoryAccountStateDocument(state.MethodType, state.ExternalKey,
            state.LastSyncAttemptUtcTime, state.LastSyncUtcTime, state.LastSyncError,
            state.AccountStatus, state.AccountStatusReason, state.AccountStatusChangedUtcTime,
            state.Timestamp, state.UpdatedUtcTime);
    }

    /// <summary>
    /// SpecifyKind only relabels the kind and never shifts the value, so a stored time read back
    /// without a UTC kind is taken as UTC as it stands.
    /// </summary>
    public DirectoryAccountState CreateDirectoryAccountState()
    {
        return new DirectoryAccountState(MethodType, ExternalKey,
            ToUtc(LastSyncAttemptUtcTime), ToUtc(LastSyncUtcTime), LastSyncError,
            AccountStatus, AccountStatusReason, ToUtc(AccountStatusChangedUtcTime),
            Timestamp, DateTime.SpecifyKind(UpdatedUtcTime, DateTimeKind.Utc));
    }

    /// <summary>
    /// A null time stays null.
    /// </summary>
    private static DateTime? ToUtc(DateTime? time)
    {
        return time.HasValue ? DateTime.SpecifyKind(time.Value, DateTimeKind.Utc) : null;
    }
}
