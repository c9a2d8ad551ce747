/*
 * Finds a token by value hash through a dictionary. The dictionary is rebuilt only when the
 * database returns a different list instance than the one last indexed. The lock keeps
 * _tokensByValueHash and _indexedTokens changing together.
 */
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public class ApiTokenHashIndex(ApiTokenDatabase apiTokenDatabase) {
  private readonly Lock _syncRoot = new();

  private readonly ApiTokenDatabase _apiTokenDatabase = apiTokenDatabase;

  private IReadOnlyList<ApiToken>? _indexedTokens;

  private Dictionary<string, ApiToken> _tokensByValueHash = [];

  public async Task<ApiToken?> GetAsync(string valueHash, CancellationToken cancellationToken) {
    using var _ = Profiler.Task("ApiTokenHashIndex.Get");

    var tokens = await _apiTokenDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

    using var syncRootLock = _syncRoot.EnterScope();

    // A reference check is cheap; any new list from the cache triggers a full rebuild, even if its
    // contents are equal.
    if (!ReferenceEquals(tokens, _indexedTokens)) {
      _tokensByValueHash = tokens.ToDictionary(t => t.ValueHash!);
      _indexedTokens = tokens;
    }

    return _tokensByValueHash.GetValueOrDefault(valueHash);
  }
}
