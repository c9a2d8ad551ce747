/*
 * Keeps each user's AI usage per day and model as counters in the document database. Configure
 * derives each document's id, day index and owner with the same formatters that GetAsync and
 * AddAsync use to build their queries, so those formats must stay in step. AddAsync reads the
 * current counters, adds to them and writes the result back while holding a lock on the document's
 * id.
 */
using System.Globalization;
using Microsoft.Extensions.AI;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Ai.Chat.Diagnostics;

/// <summary>
/// The AI usage, as AiUsage documents (id: user, day and model; owner: the user; index: the day).
/// </summary>
public class AiUsageDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    /// <summary>
    /// Serializes the read, add and write of one usage id within this instance, so concurrent
    /// AddAsync calls for the same user, day and model do not drop counts.
    /// </summary>
    private readonly AsyncLockWithKey _lock = new(false);

    /// <summary>The user's usage on the day, one document per model.</summary>
    public async Task<AiUsageDocument[]> GetAsync(int userId, DateOnly day, CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<AiUsageDocument>(DocumentQuery.All.WithOwner(FormatOwner(userId)).WithIndex(FormatDay(day)), cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>Adds one request and its tokens to the user's usage of the model on the day.</summary>
    public async Task AddAsync(int userId, DateOnly day, string model, UsageDetails? usage, CancellationToken cancellationToken)
    {
        // The id is owner/day/model, e.g. user 7 gives 7/yyyy-MM-dd/model; an empty model leaves
        // the id ending in a slash.
        var usageId = $"{FormatOwner(userId)}/{FormatDay(day)}/{model}";
        using (await _lock.LockAsync(usageId, cancellationToken).ConfigureAwait(false))
        {
            var existing = await documentDatabase.GetAsync<AiUsageDocument>(DocumentQuery.All.WithIds(usageId), cancellationToken)
                .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false)
                ?? new AiUsageDocument(usageId, userId, day, model, 0, 0, 0, 0);

            var input = usage?.InputTokenCount ?? 0;
            var output = usage?.OutputTokenCount ?? 0;
            // Missing counts add zero, and the total falls back to input plus output, e.g. 100 in
            // and 40 out add 140.
            await documentDatabase.UpdateAsync(existing with
            {
                Requests = existing.Requests + 1,
                InputTokens = existing.InputTokens + input,
                OutputTokens = existing.OutputTokens + output,
                TotalTokens = existing.TotalTokens + (usage?.TotalTokenCount ?? input + output),
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Invariant culture keeps ids and index values the same on every machine.
    /// </summary>
    private static string FormatDay(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string FormatOwner(int userId) => userId.ToString(CultureInfo.InvariantCulture);

    void IDocumentDatabase.Configure()
    {
        documentDatabase.Configure(
            DocumentConfiguration.Create<AiUsageDocument>()
                .SetDocumentType("AiUsage")
                .SetComputedId(d => d.UsageId)
                .SetComputedIndex(d => FormatDay(d.Day))
                .SetComputedOwner(d => FormatOwner(d.UserId)));
    }
}
