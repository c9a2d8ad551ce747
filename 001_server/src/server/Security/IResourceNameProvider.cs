/*
 * Declares mapping resource ids to names as a dictionary, asynchronously and cancellably.
 */
namespace Oblatix.CyveTor.Server.Security;

public interface IResourceNameProvider
{
    Task<Dictionary<string, string>> GetResourceNamesAsync(IEnumerable<string> resourceIds, CancellationToken cancellationToken);
}
