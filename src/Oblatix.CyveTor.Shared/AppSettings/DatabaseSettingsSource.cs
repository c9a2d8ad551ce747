/*
 * Keeps every Settings document of the document database in an immutable dictionary keyed by
 * scope, which RefreshAsync replaces as a whole and SaveAsync changes one entry at a time. Reads
 * build a new DynamicSettings over the cached values without asking the database. A save creates
 * the document where none is cached for the scope, else updates the cached one, whose Timestamp
 * carries the stored version.
 */
using System.Collections.Immutable;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The settings changed at run time, one Settings document a scope in the document database. Read at start
/// (<see cref="RefreshAsync"/>) and kept in memory; a save that finds the stored settings changed by another server
/// is refused, and the settings are read again.
/// </summary>
public class DatabaseSettingsSource(DocumentDatabase documentDatabase) : ISettingsSourceUpdater, IDocumentDatabase
{
    /// <summary>
    /// Replaced as a whole, never changed in place, so a reader on another thread sees either the
    /// old or the new dictionary.
    /// </summary>
    private ImmutableDictionary<SettingsScope, SettingsDocument> _documents = ImmutableDictionary<SettingsScope, SettingsDocument>.Empty;

    public DynamicSettings? GetSettings(SettingsScope scope) =>
        _documents.TryGetValue(scope, out var document) ? new DynamicSettings(document.Values) : null;

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // ToDictionaryAsync throws where two documents share the same ScopeType and ScopeId.
        var documents = await documentDatabase.GetAsync<SettingsDocument>(DocumentQuery.All, cancellationToken)
            .ToDictionaryAsync(d => new SettingsScope(d.ScopeType, d.ScopeId), cancellationToken: cancellationToken).ConfigureAwait(false);
        _documents = documents.ToImmutableDictionary();
    }

    public async Task SaveAsync(SettingsScope scope, DynamicSettings settings, CancellationToken cancellationToken)
    {
        // Null where no document was read for the scope, so the save creates one instead of
        // updating.
        var existing = _documents.GetValueOrDefault(scope);
        try
        {
            var document = existing == null
                ? await documentDatabase.CreateAsync(new SettingsDocument(scope.Type, scope.Id, settings.Values, null), cancellationToken).ConfigureAwait(false)
                : await documentDatabase.UpdateAsync(existing with { Values = settings.Values }, cancellationToken).ConfigureAwait(false);
            // ImmutableInterlocked retries SetItem if another thread swapped the dictionary
            // meanwhile, so a concurrent save of another scope is not lost.
            ImmutableInterlocked.Update(ref _documents, documents => documents.SetItem(scope, document));
        }
        catch (System.Data.DBConcurrencyException)
        {
            // Reloading brings the other server's version into the cache, so a later save of this
            // scope updates against the current timestamp.
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    void IDocumentDatabase.Configure()
    {
        // The id is ScopeType and ScopeId joined by a colon, e.g. "User:42". Timestamp is kept out
        // of the body and stored as the document's timestamp, which is a fresh RandomSequence for
        // a new document and the next one after the stored value otherwise; the stored value is
        // then parsed back into Timestamp.
        documentDatabase.Configure(DocumentConfiguration.Create<SettingsDocument>()
            .SetDocumentType("Settings")
            .SetComputedId(d => d.ScopeType + ":" + d.ScopeId)
            .SetComputedTimestamp(d => d.Timestamp?.Format(), t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
            .DoNotSerialize(d => d.Timestamp)
            .SetUpdateDocumentMetadata((d, dm) => d with { Timestamp = RandomSequence.Parse(dm.Timestamp!) }));
    }

    /// <summary>
    /// Timestamp is null until the document has been stored.
    /// </summary>
    public record SettingsDocument(string ScopeType, string ScopeId, JObject Values, RandomSequence? Timestamp);
}
