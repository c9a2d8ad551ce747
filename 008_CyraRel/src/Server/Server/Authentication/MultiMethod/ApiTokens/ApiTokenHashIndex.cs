/*
 * Looks up tokens by value hash through a dictionary. The dictionary is rebuilt from the
 * database's token list only when that list is a different object from the one last indexed, so
 * calls against an unchanged list reuse it.
 */
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public class ApiTokenHashIndex
{
    private readonly ApiTokenDatabase _apiTokenDatabase;
    private readonly Lock _syncRoot = new();

    private Dictionary<string, ApiToken> _tokensByValueHash = new();
    private IReadOnlyList<ApiToken>? _indexedTokens;

    public ApiTokenHashIndex(ApiTokenDatabase apiTokenDatabase)
    {
        _apiTokenDatabase = apiTokenDatabase;
    }

    public async Task<ApiToken?> GetAsync(string valueHash, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiTokenHashIndex.Get");

        var tokens = await _apiTokenDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        lock (_syncRoot)
        {
            if (!ReferenceEquals(tokens, _indexedTokens))
            {
                // Duplicate value hashes would make ToDictionary throw. The lock swaps the
                // dictionary and its source list together.
                _tokensByValueHash = tokens.ToDictionary(a => a.ValueHash);
                _indexedTokens = tokens;
            }

            return _tokensByValueHash.GetValueOrDefault(valueHash);
        }
    }
}
