using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

namespace Oblatix.CyveTor.Plugins.TagCombinationsStore;

/// <summary>
/// Stores the tag combinations, identified by an ETag.
/// </summary>
public interface ITagCombinationStore
{
    /// <summary>
    /// Asynchronously saves the specified tag combination list to the storage.
    /// </summary>
    /// <param name="tagCombinationList">The tag combination list to save.</param>
    /// <param name="cancellationToken">A cancellation hook applied to all asynchronous operations so they cease when canceled.</param>
    Task SaveAsync(StoredTagCombinations tagCombinationList, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously reads the tag combination list from the storage.
    /// </summary>
    /// <param name="cancellationToken">A cancellation hook applied to all asynchronous operations so they cease when canceled.</param>
    Task<StoredTagCombinations> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously deletes the tag combination list from the storage.
    /// </summary>
    /// <param name="cancellationToken">A cancellation hook applied to all asynchronous operations so they cease when canceled.</param>
    Task DeleteAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously gets the ETag of the stored tag combination list.
    /// </summary>
    /// <param name="cancellationToken">A cancellation hook applied to all asynchronous operations so they cease when canceled.</param>
    Task<string> GetETagAsync(CancellationToken cancellationToken = default);
}
