/*
 * Looks up display names for resource keys by grouping the keys by resource type and asking that
 * type's name provider once for all ids in the group. The result holds one entry for every input
 * key.
 */
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Security;

public class ResourceService(Func<ResourceType, IResourceNameProvider?> getResourceNameProviderOrNull)
{
    public async Task<Dictionary<ResourceKey, string>> GetResourceNamesAsync(
        IEnumerable<ResourceKey> resourceKeys,
        CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<ResourceKey, string>();

        foreach (var resourceKeyGroup in resourceKeys.GroupBy(k => k.Type))
        {
            var providerOrNull = getResourceNameProviderOrNull(resourceKeyGroup.Key);

            var names = providerOrNull != null
                ? await providerOrNull
                    .GetResourceNamesAsync(resourceKeyGroup.Select(g => g.Id), cancellationToken)
                    .ConfigureAwait(false)
                : new Dictionary<string, string>();

            foreach (var resourceKey in resourceKeyGroup)
            {
                // Types with no provider, and ids the provider leaves out, get an empty string; a
                // duplicate key in the input makes Add throw.
                result.Add(resourceKey, names.GetValueOrDefault(resourceKey.Id) ?? "");
            }
        }

        return result;
    }
}
