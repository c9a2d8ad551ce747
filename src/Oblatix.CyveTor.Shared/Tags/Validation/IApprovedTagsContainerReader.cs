namespace Oblatix.CyveTor.Shared.Tags.Validation;

/// <summary>
/// Reads the tag combinations a user (null: the current user) may use.
/// </summary>
public interface IApprovedTagsContainerReader
{
    Task<ApprovedTagsContainer> GetAsync(int? userId, CancellationToken cancellationToken);
}
