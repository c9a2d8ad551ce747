/*
 * Reads the configured tag combination list file and saves its parsed contents through
 * TagCombinationListService when the file has changed. UpdateAsync runs under a system user
 * context scope, checks that the source is still a file and passes the path to
 * UpdateFromFileAsync. UpdateFromFileAsync skips files whose size and last write time match the
 * last saved snapshot. Source settings are checked again after reading, so a source switched
 * mid-read is not overwritten. Every call, including failed or skipped ones, signals
 * TagCombinationListFileUpdateCheckComplete.
 */
using System.IO;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Tags.TagsParser;
namespace Oblatix.CyveTor.Server.TagCombinationLists;

public class TagCombinationListFileUpdater
{
    private readonly TagCombinationListService _tagCombinationListService;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IObserver<TagCombinationListFileUpdateCheckComplete> _updateCheckCompleteObserver;
    /// <summary>
    /// Snapshot of the file at the last successful save; it stays null until a save succeeds, so
    /// the first call always reads the file.
    /// </summary>
    private FileInfo? _lastFileInfo;

    public TagCombinationListFileUpdater(TagCombinationListService tagCombinationListService, IUserContextScopeFactory userContextScopeFactory, IObserver<TagCombinationListFileUpdateCheckComplete> updateCheckCompleteObserver)
    {
        _tagCombinationListService = tagCombinationListService;
        _userContextScopeFactory = userContextScopeFactory;
        _updateCheckCompleteObserver = updateCheckCompleteObserver;
    }

    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        using var userContextScope = _userContextScopeFactory.CreateSystem();
        try
        {
            var sourceSettings = _tagCombinationListService.GetSourceSettings();
            // With no file path only the source type is checked, so a non-file source throws
            // ConcurrencyException before the file is touched.
            AssertTagCombinationListSourceSettingsChanged(sourceSettings);
            await UpdateFromFileAsync(sourceSettings.SourceFilePath!, cancellationToken).ConfigureAwait(false);            
        }
        finally
        {
            // Sent in finally so observers hear of the check even when it throws; the user context
            // scope is disposed after this, at the end of the method.
            _updateCheckCompleteObserver.OnNext(new TagCombinationListFileUpdateCheckComplete());
        }

    }

    private async Task UpdateFromFileAsync(string filePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath)) return;

        var fileInfo = new FileInfo(filePath);
        // Refresh captures size and write time before the read, so a write landing during the read
        // makes the next comparison differ and forces a reread.
        fileInfo.Refresh();
        if (_lastFileInfo != null && fileInfo.Length == _lastFileInfo.Length && fileInfo.LastWriteTimeUtc == _lastFileInfo.LastWriteTimeUtc) return;

        var content = await File.ReadAllTextAsync(filePath, cancellationToken).ConfigureAwait(false);
        var sourceSettings = _tagCombinationListService.GetSourceSettings();
        AssertTagCombinationListSourceSettingsChanged(sourceSettings, filePath);

        var tagCombinations = LineParser.ParseTagCombinationLists(content);
        await _tagCombinationListService.SaveAsync(tagCombinations, cancellationToken).ConfigureAwait(false);

        // Stored only after SaveAsync succeeds, so a failed check or save is retried on the next
        // run instead of being skipped as unchanged.
        _lastFileInfo = fileInfo;
    }

    private void AssertTagCombinationListSourceSettingsChanged(TagCombinationListSourceSettings settings, string? filePath = null)
    {
        if (settings.SourceType != TagCombinationListSourceType.File)
        {
            throw new ConcurrencyException("TagCombinationList source type is not a file!");
        }

        if (filePath != null && settings.SourceFilePath != filePath)
        {
            throw new ConcurrencyException("TagCombinationList file path changed!");
        }
    }
}
