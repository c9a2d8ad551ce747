using Oblatix.CyveTor.Shared.Tagging.AvailableTagsReading;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Reads the tag combinations that external sources (plugins) offer a user (null: the current user).
/// </summary>
public interface IExternalSourceTagsReader
{
    Task<RecentTag[]> GetAsync(int? userId, CancellationToken cancellationToken);
}
