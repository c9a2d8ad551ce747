/*
 * Watches one file with FileSystemWatcher and asks the update scheduler for a run three seconds
 * after any change, creation, deletion or rename of it. At most one watcher exists at a time.
 * EnsureObservingFile creates it lazily, and EnsureStopped or a watcher error disposes it.
 */
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

public class TagCombinationListFileWatcher
{
    private readonly TagCombinationListFileUpdateScheduler _updateScheduler;
    private FileSystemWatcher? _watcher;

    public TagCombinationListFileWatcher(TagCombinationListFileUpdateScheduler updateScheduler)
    {
        _updateScheduler = updateScheduler;
    }

    public void EnsureStopped()
    {
        DisposeWatcher();
    }

    public void EnsureObservingFile(string filePath)
    {
        try
        {
            // An existing watcher is kept whatever path is passed, so switching files needs
            // EnsureStopped first.
            if (_watcher == null)
            {
                var directory = Path.GetDirectoryName(filePath) ?? "";
                var fileName = Path.GetFileName(filePath);
                _watcher = new FileSystemWatcher(directory, fileName);
                _watcher.Changed += Watcher_Changed;
                _watcher.Created += Watcher_Changed;
                _watcher.Deleted += Watcher_Changed;
                _watcher.Renamed += Watcher_Changed;
                _watcher.Error += Watcher_Error;
                _watcher.EnableRaisingEvents = true;
            }
        }
        catch (Exception ex)
        {
            // A failure to create or enable the watcher is logged and the watcher cleared, so a
            // later call can try again.
            ApplicationLog.WriteError(ex);
            DisposeWatcher();
        }
    }

    private void Watcher_Changed(object sender, FileSystemEventArgs _)
    {
        ScheduleDelayed();
    }

    private void Watcher_Error(object sender, ErrorEventArgs e)
    {
        ApplicationLog.WriteError(e.GetException());
        // The watcher stays null until EnsureObservingFile runs again; the scheduled run still
        // checks the file for changes the watcher may have missed.
        DisposeWatcher();
        ScheduleDelayed();
    }

    private void DisposeWatcher()
    {
        if (_watcher != null)
        {
            _watcher.Dispose();
            _watcher = null;
        }
    }

    private void ScheduleDelayed()
    {
        // Deletions also land here, and the updater then returns early because the file no longer
        // exists; Schedule also clears a paused scheduler.
        _updateScheduler.Schedule(TimeSpan.FromSeconds(3));
    }
}
