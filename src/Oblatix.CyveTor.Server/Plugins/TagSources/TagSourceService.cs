using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server.Plugins.TagSources;

/// <summary>
/// The tag sources of the plugins together: the tag combinations they all offer, and refreshing them all.
/// </summary>
public class TagSourceService(IEnumerable<ITagSource> tagSources)
{
    public async IAsyncEnumerable<TagCombination> GetTagCombinationsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var tagSource in tagSources)
        {
            await foreach (var combination in tagSource.GetAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return combination;
            }
        }
    }

    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        foreach (var tagSource in tagSources)
        {
            await tagSource.RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
