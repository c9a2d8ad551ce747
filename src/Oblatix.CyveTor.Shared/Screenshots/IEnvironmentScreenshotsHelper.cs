namespace Oblatix.CyveTor.Shared.Screenshots;

/// <summary>
/// Tells which environments (devices) have uploaded screenshots.
/// </summary>
public interface IEnvironmentScreenshotsHelper
{
    Task<IReadOnlySet<string>> EnvironmentIdsWithScreenshots(CancellationToken cancellationToken);
}
