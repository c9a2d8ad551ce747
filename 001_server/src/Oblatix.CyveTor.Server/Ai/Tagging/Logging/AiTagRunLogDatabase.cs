/*
 * Stores and removes AI tagging run log documents in a shared document database, keyed by user and
 * day. Configure registers three document types whose owner is the user id and whose index is the
 * day. Both values come from the same formatting helpers the queries use, so a read or delete
 * filtered by owner or day matches the stored fields. Deleting by user or by day clears runs, run
 * inputs and outcomes together and returns their combined count.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Ai.Tagging.Logging.Documents;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging;

public class AiTagRunLogDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase = documentDatabase;

    public Task CreateAsync<T>(T document, CancellationToken cancellationToken)
    {
        return _documentDatabase.CreateAsync(document, cancellationToken);
    }

    /// <summary>
    /// Returns every document of type T that matches both the owner and the day index, collected
    /// into an array.
    /// </summary>
    public async Task<T[]> GetByDayAsync<T>(int userId, DateOnly day, CancellationToken cancellationToken)
    {
        var documents = await _documentDatabase
            .GetAsync<T>(
                DocumentQuery.All
                    .WithOwner(FormatOwner(userId))
                    .WithIndex(FormatDay(day)),
                cancellationToken)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        return documents;
    }

    public Task<int> DeleteByUserIdAsync(int userId, CancellationToken cancellationToken)
    {
        return DeleteAsync(DocumentQuery.All.WithOwner(FormatOwner(userId)), cancellationToken);
    }

    public Task<int> DeleteDayAsync(DateOnly day, CancellationToken cancellationToken)
    {
        return DeleteAsync(DocumentQuery.All.WithIndex(FormatDay(day)), cancellationToken);
    }

    /// <summary>
    /// Runs the same query against the three document types one after another and adds up the
    /// counts. The query carries no type, so one owner or day filter reaches runs, inputs and
    /// outcomes alike.
    /// </summary>
    private async Task<int> DeleteAsync(DocumentQuery query, CancellationToken cancellationToken)
    {
        var deletedRuns = await _documentDatabase
            .DeleteAsync<AiTagRunDocument>(query, cancellationToken)
            .ConfigureAwait(false);

        var deletedInputs = await _documentDatabase
            .DeleteAsync<AiTagRunInputDocument>(query, cancellationToken)
            .ConfigureAwait(false);

        var deletedDocuments = deletedRuns + deletedInputs;

        var deletedOutcomes = await _documentDatabase
            .DeleteAsync<AiTagOutcomeDocument>(query, cancellationToken)
            .ConfigureAwait(false);

        return deletedDocuments + deletedOutcomes;
    }

    /// <summary>
    /// This format must match the computed index set in Configure, or day queries would find none
    /// of the stored documents.
    /// </summary>
    private static string FormatDay(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// With the invariant culture, user 42 is stored and queried as "42" whatever the server
    /// culture is.
    /// </summary>
    private static string FormatOwner(int userId) => userId.ToString(CultureInfo.InvariantCulture);

    void IDocumentDatabase.Configure()
    {
        // Runs and their inputs both use RunId as their id and differ only by document type, while
        // outcomes get their own OutcomeId.
        _documentDatabase.Configure<AiTagRunDocument>(
            DocumentConfiguration.Create<AiTagRunDocument>()
                .SetDocumentType("AiTagRun")
                .SetComputedId(d => d.RunId)
                .SetComputedIndex(d => FormatDay(d.Day))
                .SetComputedOwner(d => FormatOwner(d.UserId)));

        _documentDatabase.Configure<AiTagRunInputDocument>(
            DocumentConfiguration.Create<AiTagRunInputDocument>()
                .SetDocumentType("AiTagRunInput")
                .SetComputedId(d => d.RunId)
                .SetComputedIndex(d => FormatDay(d.Day))
                .SetComputedOwner(d => FormatOwner(d.UserId)));

        _documentDatabase.Configure<AiTagOutcomeDocument>(
            DocumentConfiguration.Create<AiTagOutcomeDocument>()
                .SetDocumentType("AiTagOutcome")
                .SetComputedId(d => d.OutcomeId)
                .SetComputedIndex(d => FormatDay(d.Day))
                .SetComputedOwner(d => FormatOwner(d.UserId)));
    }
}
