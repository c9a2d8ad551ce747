using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

/// <summary>
/// Keeps the allowed tag combinations in step with their file while they come from one: watches the file and reads
/// it at start, and again whenever the source settings change; stops watching when they are entered manually.
/// </summary>
public class TagCombinationListFileStartupService(
    TagCombinationListService tagCombinationListService,
    TagCombinationListFileWatcher fileWatcher,
    TagCombinationListFileUpdateScheduler updateScheduler,
    IObservable<TagCombinationListSourceSettingsChanged> sourceSettingsChanged) : IStartupService
{
    private IDisposable? _subscription;

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _subscription = sourceSettingsChanged.Subscribe(changed => Apply(changed.SourceSettings));
        Apply(tagCombinationListService.GetSourceSettings());
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _subscription?.Dispose();
        fileWatcher.EnsureStopped();
        await updateScheduler.StopAsync().ConfigureAwait(false);
    }

    private void Apply(TagCombinationListSourceSettings settings)
    {
        if (settings.SourceType == TagCombinationListSourceType.File && !string.IsNullOrEmpty(settings.SourceFilePath))
        {
            fileWatcher.EnsureStopped();
            fileWatcher.EnsureObservingFile(settings.SourceFilePath);
            updateScheduler.Schedule(TimeSpan.Zero);
        }
        else
        {
            fileWatcher.EnsureStopped();
            updateScheduler.Pause();
        }
    }
}
