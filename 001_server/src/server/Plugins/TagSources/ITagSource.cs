/*
 * Declares streaming tag combinations asynchronously and refreshing the source, both cancellable.
 */
namespace Oblatix.CyveTor.Server.Plugins.TagSources;

public interface ITagSource
{
    IAsyncEnumerable<TagCombination> GetAsync(CancellationToken cancellationToken);
    Task RefreshAsync(CancellationToken cancellationToken);
}
