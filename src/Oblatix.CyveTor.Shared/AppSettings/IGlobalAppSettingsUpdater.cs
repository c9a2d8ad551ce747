namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Changes the stored settings of one scope; reads give the settings with the changes. Nothing is stored before
/// <see cref="CommitAsync"/>. Only one updater is open at a time; disposing it lets the next one open.
/// </summary>
public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsWriter, IDisposable, IAsyncDisposable
{
    Task CommitAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The top-level keys of the settings stored for the updater's scope.
    /// </summary>
    IEnumerable<string> GetAllRootKeys();
}
