/*
 * Stores per-day synced time entry records in a cached document database, scoped to the current
 * tenant's user id. Configure builds the document settings and creates the cached database. All
 * other methods use that database through the _documentDatabase field, so Configure must run
 * first. Reads load every document and keep only those the tenant owns. Save and delete take a
 * per-id async lock, then check ownership before writing. Deleting a tenant's records collects its
 * ids and deletes each one through the same locked path.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.SyncedTimeEntries;

public class ConnectWiseSyncedTimeEntriesDatabase(
    DocumentDatabaseWithCachingFactory documentDatabaseFactory,
    ITenantAccessor tenantAccessor)
    : IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory = documentDatabaseFactory;
    private readonly ITenantAccessor _tenantAccessor = tenantAccessor;
    /// <summary>
    /// Assigned only in Configure, so Configure must be called before any read or write method.
    /// </summary>
    private DocumentDatabaseWithCaching<SyncedTimeEntriesByDayDocument, int, SyncedTimeEntriesByDayDocument> _documentDatabase;

    private Tenant Tenant => _tenantAccessor.Tenant;

    /// <summary>
    /// Locked with the record id as a string key, so saves and deletes for one id run one at a time
    /// while different ids can run in parallel.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new(true);

    public async Task<SyncedTimeEntriesByDay[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var task = Profiler.Task("ConnectWiseSyncTimeEntriesDatabase.GetAllAsync");

        // The owner filter runs in memory after all tenants' documents have been loaded.
        var tenant = Tenant.UserId;
        return (await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(d => d.OwnerId == tenant)
            .Select(i => i.CreateFromDocument())
            .ToArray();
    }
    public async Task<SyncedTimeEntriesByDay> SaveAsync(SyncedTimeEntriesByDay syncedTimeEntries, CancellationToken cancellationToken = default)
    {
        using var task = Profiler.Task("ConnectWiseSyncTimeEntriesDatabase.SaveAsync");

        using (await _updateLock.LockAsync(syncedTimeEntries.Id.ToString(), cancellationToken).ConfigureAwait(false))
        {
            var tenant = Tenant.UserId;

            var existing = await _documentDatabase.GetSingleAsync(syncedTimeEntries.Id, cancellationToken).ConfigureAwait(false);
            // A missing document, or one with no timestamp, counts as new and is created;
            // otherwise the record exists and must belong to this tenant before it is updated.
            if (existing?.Timestamp == null)
                return (await _documentDatabase.CreateAsync(syncedTimeEntries.CreateDto(tenant), cancellationToken).ConfigureAwait(false)).CreateFromDocument();
            // A record owned by another tenant is reported as not found rather than overwritten.
            if (existing.OwnerId != tenant)
                throw new DBConcurrencyException($"ConnectWise sync time entries {existing.Id} not found");
            return (await _documentDatabase.UpdateAsync(syncedTimeEntries.CreateDto(tenant), cancellationToken).ConfigureAwait(false)).CreateFromDocument();
        }
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        using var task = Profiler.Task("ConnectWiseSyncTimeEntriesDatabase.DeleteAsync");

        using (await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false))
        {
            var document = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);

            // Missing or foreign records are ignored without error, so a repeated delete does
            // nothing.
            if (document is null || document.OwnerId != Tenant.UserId)
            {
                return;
            }

            await _documentDatabase.DeleteAsync(document, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default)
    {
        var tenant = Tenant.UserId;
        var allItems = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Each DeleteAsync reads the document again under its lock, so a record removed in the
        // meantime is skipped.
        foreach (var id in allItems.Where(lt => lt.OwnerId == tenant).Select(lt => lt.Id))
            await DeleteAsync(id, cancellationToken).ConfigureAwait(false);
    }

    public void Configure()
    {
        var configuration = DocumentConfiguration
            .Create<SyncedTimeEntriesByDayDocument>()
            .SetDocumentType("ConnectWisePSASyncedTimeEntries")
            .SetId(e => e.Id, uniqueConstraint: false)
            .SetComputedOwner(lt => lt.OwnerId?.ToString())
            .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .SetUpdatedUtcTime(e => e.UpdatedUtcTime, false)
            .DoNotSerialize(e => e.Timestamp)
            .DoNotSerialize(o => o.OwnerId)
            .SetUpdateDocumentMetadata((d, dm) =>
            {
                d.Id = Convert.ToInt32(dm.Id);
                // A null owner stays null instead of being converted to a number.
                d.OwnerId = dm.Owner != null ? Convert.ToInt32(dm.Owner) : null;
                d.Timestamp = dm.Timestamp;
                d.UpdatedUtcTime = dm.UpdatedUtcTime;
                return d;
            });

        // The stored document and the returned type are the same, so both mappings are identity.
        // Ids convert between int and string. The version comes from the parsed timestamp.
        _documentDatabase = _documentDatabaseFactory.Create<SyncedTimeEntriesByDayDocument, int, SyncedTimeEntriesByDayDocument>(
            DocumentDatabaseWithCachingConfiguration.Create<SyncedTimeEntriesByDayDocument, int, SyncedTimeEntriesByDayDocument>(
                configuration,
                d => d,
                global::System.Convert.ToInt32,
                d => d,
                global::System.Convert.ToString,
                e => e.Id,
                d => RandomSequence.Parse(d.Timestamp),
                t => t.UpdatedUtcTime,
                TimeSpan.FromMinutes(5)
            )
        );
    }
}
