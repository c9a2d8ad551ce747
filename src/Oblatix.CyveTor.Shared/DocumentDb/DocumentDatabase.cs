/*
 * Stores typed documents as JSON rows in one Documents table, keyed by type name and id, beside
 * the metadata columns that queries filter on. Each type must first be registered with Configure;
 * every later call looks that configuration up for the type name, the metadata and the JSON
 * shaping. Reads load the whole result set into a list before yielding. Writes go through
 * ExecuteBatchAsync, which runs every operation in one transaction and turns a zero row count into
 * a DBConcurrencyException. Ids of new documents can come from a per-type counter in
 * DocumentSequences.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// Documents of configured types, kept as JSON in the table Documents of the server's database, beside the metadata
/// that queries use (id, key, index, owner, timestamp, updated time). A write with a stale timestamp is refused with
/// a <see cref="DBConcurrencyException"/>.
/// </summary>
public class DocumentDatabase(DatabaseProvider databaseProvider, TimeProvider timeProvider)
{
    private const string Columns = "Id, DocumentKey, DocumentIndex, Owner, Timestamp, UpdatedUtcTime";

    /// <summary>
    /// Date parsing is off, so date-like strings in documents come back as strings rather than
    /// being turned into DateTime values.
    /// </summary>
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

    /// <summary>
    /// Configurations are held as object keyed by type and cast back in GetConfiguration; safe for
    /// concurrent Configure and lookup.
    /// </summary>
    private readonly ConcurrentDictionary<Type, object> _configurations = new();

    public string ConnectionInfoKey => databaseProvider.ConnectionInfoKey;

    /// <summary>
    /// Must run before any other call for T; a repeat call replaces the earlier configuration.
    /// </summary>
    public void Configure<T>(DocumentConfiguration<T> configuration) => _configurations[typeof(T)] = configuration;

    public async IAsyncEnumerable<T> GetAsync<T>(DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var configuration = GetConfiguration<T>();
        // ReadAsync has read every row and closed its connection before the first document is
        // yielded, so a slow consumer holds no connection open.
        foreach (var (metadata, data) in await ReadAsync(configuration.DocumentType, query, true, cancellationToken).ConfigureAwait(false))
        {
            yield return configuration.UpdateDocumentMetadata(Deserialize<T>(data!), metadata);
        }
    }

    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync<T>(DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var (metadata, _) in await ReadAsync(GetConfiguration<T>().DocumentType, query, false, cancellationToken).ConfigureAwait(false))
        {
            yield return metadata;
        }
    }

    public async Task<long> CountAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
    {
        await using var connection = await databaseProvider.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = DatabaseCommands.Create(connection, null, "SELECT COUNT(*) FROM Documents WHERE " + Where(GetConfiguration<T>().DocumentType, query));
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }

    public async Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken) =>
        (await ExecuteBatchAsync([(DocumentOperation.Create, document)], cancellationToken).ConfigureAwait(false))[0];

    /// <summary>
    /// Writes the document over the stored one, which must have the document's timestamp where the type has
    /// timestamps; a type without timestamps has its document written whether it exists or not.
    /// </summary>
    public async Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken) =>
        (await ExecuteBatchAsync([(DocumentOperation.Update, document)], cancellationToken).ConfigureAwait(false))[0];

    /// <summary>
    /// Deletes the documents of the query and tells how many there were.
    /// </summary>
    public async Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
    {
        await using var connection = await databaseProvider.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Runs outside a transaction and checks no timestamp; when no row matches, it returns 0
        // rather than throwing.
        await using var command = DatabaseCommands.Create(connection, null, "DELETE FROM Documents WHERE " + Where(GetConfiguration<T>().DocumentType, query));
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the operations in one transaction: all of them are written, or none. Gives the written documents, with
    /// their new metadata.
    /// </summary>
    internal async Task<IReadOnlyList<T>> ExecuteBatchAsync<T>(IReadOnlyList<(DocumentOperation Operation, T Document)> operations,
        CancellationToken cancellationToken)
    {
        var configuration = GetConfiguration<T>();
        await using var connection = await databaseProvider.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Disposing the transaction without a commit rolls it back, so an exception in any
        // operation leaves none of them written.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var written = new List<T>();
        foreach (var (operation, document) in operations)
        {
            // Operations run in list order on one connection, so a later one sees the rows earlier
            // ones wrote; the result keeps that order, one entry per operation.
            written.Add(await WriteAsync(connection, transaction, configuration, operation, document, cancellationToken).ConfigureAwait(false));
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return written;
    }

    private async Task<T> WriteAsync<T>(DbConnection connection, DbTransaction transaction, DocumentConfiguration<T> configuration,
        DocumentOperation operation, T document, CancellationToken cancellationToken)
    {
        var type = configuration.DocumentType;
        var id = configuration.GetId(document);
        // Only creates draw from the sequence, and only for a null or empty id. Example: with
        // SetId and a null id, the first created document of a type gets "1", the next "2". The
        // default GetId gives an empty string with no sequence, so that empty string is the id.
        if (string.IsNullOrEmpty(id) && operation == DocumentOperation.Create && configuration.UsesSequence)
        {
            id = await NextSequenceValueAsync(connection, transaction, type, cancellationToken).ConfigureAwait(false);
        }

        // Only a null id is refused; an empty one stays as the id.
        if (id == null)
        {
            throw new InvalidOperationException($"A document of type {type} has no id.");
        }

        var timestamp = configuration.GetTimestamp?.Invoke(document);
        // A create has no stored row to compare with, so only updates and deletes of types with
        // timestamps are checked.
        var checksTimestamp = configuration.GetTimestamp != null && operation != DocumentOperation.Create;
        // The new timestamp is NextTimestamp of the old one, or null for a type without
        // timestamps; the updated time is always taken from the time provider.
        var metadata = new DocumentMetadata(id, configuration.GetKey(document), configuration.GetIndex(document),
            configuration.GetOwner(document), configuration.NextTimestamp?.Invoke(timestamp), timeProvider.GetUtcNow().UtcDateTime);
        // Positions 0 to 7 are @p0 to @p7 in the SQL; the old timestamp is appended below as @p8.
        // The time is written in round-trip form so ReadAsync can parse it back as UTC.
        var values = new object?[] { type, id, metadata.Key, metadata.Index, metadata.Owner, metadata.Timestamp,
            metadata.UpdatedUtcTime.ToString("O", CultureInfo.InvariantCulture), Serialize(configuration, document) };

        // A checked update or delete matches only the row still holding the old timestamp, and
        // uses IS NULL for a null one because "= NULL" matches no row. An unchecked update inserts
        // or overwrites.
        var sql = operation switch
        {
            DocumentOperation.Create =>
                $"INSERT INTO Documents (Type, {Columns}, Data) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7) ON CONFLICT (Type, Id) DO NOTHING",
            DocumentOperation.Update when checksTimestamp =>
                "UPDATE Documents SET DocumentKey = @p2, DocumentIndex = @p3, Owner = @p4, Timestamp = @p5, UpdatedUtcTime = @p6, Data = @p7 " +
                "WHERE Type = @p0 AND Id = @p1 AND " + (timestamp == null ? "Timestamp IS NULL" : "Timestamp = @p8"),
            DocumentOperation.Update =>
                $"INSERT INTO Documents (Type, {Columns}, Data) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7) ON CONFLICT (Type, Id) DO UPDATE " +
                "SET DocumentKey = @p2, DocumentIndex = @p3, Owner = @p4, Timestamp = @p5, UpdatedUtcTime = @p6, Data = @p7",
            _ => "DELETE FROM Documents WHERE Type = @p0 AND Id = @p1" + (!checksTimestamp ? "" : timestamp == null ? " AND Timestamp IS NULL" : " AND Timestamp = @p8")
        };

        await using var command = DatabaseCommands.Create(connection, transaction, sql, [.. values, timestamp]);
        // Zero rows means that on create the id already existed, or that on update or delete the
        // row is gone or its timestamp has moved on. Throwing here rolls back the whole batch.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 0)
        {
            throw new DBConcurrencyException(operation == DocumentOperation.Create
                ? $"The {type} document {id} already exists."
                : $"The {type} document {id} was changed or removed meanwhile.");
        }

        // A deleted document is returned as given; others get the metadata just written, including
        // the new timestamp.
        return operation == DocumentOperation.Delete ? document : configuration.UpdateDocumentMetadata(document, metadata);
    }

    private static async Task<string> NextSequenceValueAsync(DbConnection connection, DbTransaction transaction, string type,
        CancellationToken cancellationToken)
    {
        // The first call for a type inserts 1 and each later call adds 1, with RETURNING giving
        // the new value. It runs in the batch's transaction, so a failed batch rolls the counter
        // back too.
        await using var command = DatabaseCommands.Create(connection, transaction,
            "INSERT INTO DocumentSequences (Type, Value) VALUES (@p0, 1) " +
            "ON CONFLICT (Type) DO UPDATE SET Value = DocumentSequences.Value + 1 RETURNING Value", type);
        return Convert.ToString(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture)!;
    }

    private async Task<List<(DocumentMetadata Metadata, string? Data)>> ReadAsync(string type, DocumentQuery query, bool withData,
        CancellationToken cancellationToken)
    {
        var documents = new List<(DocumentMetadata, string?)>();
        await using var connection = await databaseProvider.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = DatabaseCommands.Create(connection, null,
            $"SELECT {Columns}{(withData ? ", Data" : "")} FROM Documents WHERE {Where(type, query)} ORDER BY Id");
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string? Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
            // Columns are read by position as listed in Columns; Data is index 6 and present only
            // when asked for. RoundtripKind keeps the UTC kind of the stored text.
            documents.Add((new DocumentMetadata(reader.GetString(0), Text(1), Text(2), Text(3), Text(4),
                DateTime.Parse(reader.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)), withData ? Text(6) : null));
        }

        return documents;
    }

    private static string Where(string type, DocumentQuery query)
    {
        // Values go into the SQL as string literals, with any single quote doubled: it's becomes
        // 'it''s'.
        static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
        // An empty list matches no row through 1 = 0, while a null list adds no filter at all.
        static string In(string column, IReadOnlyList<string> values) =>
            values.Count == 0 ? " AND 1 = 0" : $" AND {column} IN ({string.Join(", ", values.Select(Quote))})";

        // Each filter that is set narrows the result with AND; with all filters null, every
        // document of the type matches.
        return "Type = " + Quote(type)
            + (query.Ids == null ? "" : In("Id", query.Ids))
            + (query.Keys == null ? "" : In("DocumentKey", query.Keys))
            + (query.Owner == null ? "" : " AND Owner = " + Quote(query.Owner))
            + (query.Index == null ? "" : " AND DocumentIndex = " + Quote(query.Index))
            + (query.Timestamp == null ? "" : " AND Timestamp = " + Quote(query.Timestamp));
    }

    private DocumentConfiguration<T> GetConfiguration<T>() =>
        (DocumentConfiguration<T>)(_configurations.GetValueOrDefault(typeof(T))
            ?? throw new InvalidOperationException($"Documents of type {typeof(T).Name} are not configured."));

    private static string Serialize<T>(DocumentConfiguration<T> configuration, T document)
    {
        // Members named through DoNotSerialize are removed afterwards as top-level JSON properties
        // of that name.
        var data = JObject.FromObject(document!, Serializer);
        foreach (var name in configuration.NotSerialized)
        {
            data.Remove(name);
        }

        return data.ToString(Formatting.None);
    }

    private static T Deserialize<T>(string data)
    {
        using var reader = new JsonTextReader(new StringReader(data)) { DateParseHandling = DateParseHandling.None };
        return Serializer.Deserialize<T>(reader)!;
    }
}
