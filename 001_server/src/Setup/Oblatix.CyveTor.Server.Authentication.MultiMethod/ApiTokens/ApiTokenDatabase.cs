/*
 * Stores API tokens in a cached document database that is built in Configure, so Configure must
 * run before any other member, because _documentDatabase is null until then. Reads pass straight
 * through to the cache. Every write takes one async lock, so SaveAsync's name check and the create
 * or update that follows cannot interleave with another write. SaveAsync creates a token when its
 * Id is null and updates it otherwise. ApiTokenDocument maps between stored documents and ApiToken
 * values.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public class ApiTokenDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory) : IDocumentDatabase {
  /// <summary>
  /// Held by SaveAsync, DeleteAsync and DeleteByUserIdAsync only; readers never wait on it.
  /// </summary>
  private readonly AsyncLock _writeLock = new();

  /// <summary>
  /// Assigned only in IDocumentDatabase.Configure.
  /// </summary>
  private DocumentDatabaseWithCaching<ApiToken, string, ApiTokenDocument> _documentDatabase = null!;

  public async Task<IReadOnlyList<ApiToken>> GetAllAsync(CancellationToken cancellationToken) {
    using var _ = Profiler.Task("ApiTokenDatabase.GetAll");
    return await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
  }

  public async Task<ApiToken?> GetAsync(string id, CancellationToken cancellationToken) {
    using var _ = Profiler.Task("ApiTokenDatabase.Get");
    return await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
  }

  public async Task<ApiToken> SaveAsync(ApiToken token, CancellationToken cancellationToken) {
    using var _ = Profiler.Task("ApiTokenDatabase.Save");
    using var writeLock = await _writeLock.LockAsync(cancellationToken).ConfigureAwait(false);

    // Runs under the write lock so a concurrent save cannot slip the same name in between the
    // check and the write.
    await AssertNameIsFreeAsync(token, cancellationToken).ConfigureAwait(false);

    // A new token has no Id; SetUpdateDocumentMetadata later fills Id, ValueHash, UserId and
    // Timestamp from the stored metadata.
    return token.Id == null
      ? await _documentDatabase.CreateAsync(token, cancellationToken).ConfigureAwait(false)
      : await _documentDatabase.UpdateAsync(token, cancellationToken).ConfigureAwait(false);
  }

  public async Task DeleteAsync(ApiToken token, CancellationToken cancellationToken) {
    // A token that was never saved still has a null Timestamp and is rejected here.
    token.Timestamp.MustNotBeNull();

    using var _ = Profiler.Task("ApiTokenDatabase.Delete");
    using var writeLock = await _writeLock.LockAsync(cancellationToken).ConfigureAwait(false);

    await _documentDatabase.DeleteAsync(token, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// Deletes all API tokens a user owns and returns the number of deleted tokens.
  /// </summary>
  public async Task<long> DeleteByUserIdAsync(int userId, CancellationToken cancellationToken = default) {
    using var _ = Profiler.Task("ApiTokenDatabase.DeleteByUserId");
    using var writeLock = await _writeLock.LockAsync(cancellationToken).ConfigureAwait(false);

    // Filters the full cached list; for example, if user 7 owns 3 of 10 tokens, one batch holds 3
    // deletes and 3 is returned.
    var tokens = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
    var deleteCommands = tokens
      .Where(t => t.UserId == userId)
      .Select(DocumentDatabaseBatchCommand.Delete)
      .ToArray();

    // Skips the batch call entirely when the user owns nothing.
    if (deleteCommands.Length == 0)
      return 0;

    await _documentDatabase.ExecuteBatchAsync(deleteCommands, cancellationToken).ConfigureAwait(false);

    return deleteCommands.Length;
  }

  private async Task AssertNameIsFreeAsync(ApiToken token, CancellationToken cancellationToken) {
    var tokens = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

    // Names are unique per user, ignoring case, and a token is not compared with itself. For user
    // 7 holding "CI", a new token named "ci" throws, while renaming that same token to "Ci"
    // passes.
    var nameInUse = tokens.Any(t => t.UserId == token.UserId && t.Id != token.Id &&
                                    string.Equals(t.Name, token.Name, StringComparison.OrdinalIgnoreCase));

    if (nameInUse)
      throw new ArgumentValidationException($"The name '{token.Name}' is already in use.", ApiTokenErrorCodes.NameInUse);
  }

  void IDocumentDatabase.Configure() {
    var documentTypeConfiguration = DocumentConfiguration
      .Create<ApiTokenDocument>()
      .SetDocumentType("ApiToken")
      .SetId(d => d.Id!)
      .SetKey(d => d.ValueHash!)
      .SetComputedOwner(d => AuthDocumentOwnerHelper.CreateOwner(d.UserId))
      .DoNotSerialize(d => d.UserId)
      .SetComputedTimestamp(d => d.Timestamp?.Format(), t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
      .DoNotSerialize(d => d.Timestamp!)
      .SetUpdatedUtcTime(d => d.UpdatedUtcTime)
      .SetUpdateDocumentMetadata((d, dm) => d with {
        Id = dm.Id,
        ValueHash = dm.Key,
        UserId = int.Parse(dm.Owner, System.Globalization.CultureInfo.InvariantCulture),
        Timestamp = RandomSequence.Parse(dm.Timestamp),
        UpdatedUtcTime = dm.UpdatedUtcTime
      });

    // Documents become ApiToken through CreateApiToken, and tokens become documents through
    // ApiTokenDocument.Create.
    _documentDatabase = documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(
      documentTypeConfiguration,
      d => d.CreateApiToken(),
      id => id,
      ApiTokenDocument.Create,
      id => id,
      e => e.Id.MustNotBeNull(),
      e => e.Timestamp.MustNotBeNull(),
      e => e.UpdatedUtcTime,
      TimeSpan.FromMinutes(5)));
  }
}
