/*
 * Serves the admin tag combination list API under ui-api/tags: viewing the current list, reading
 * the edit form, and saving edits. All three actions assert the ReadTagCombinationListUi
 * operation. Saving first switches the list source. A file source waits for the service's file
 * update check to report completion, with a three-second timeout. A manual source parses the
 * posted text and saves it. After either branch, the AllowAppendTags global setting is written
 * through an updater and committed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.TagCombinationLists;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Tags;

[Route("ui-api/tags")]
public class TagsController : Controller
{
    private readonly TagCombinationListService _tagCombinationListService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUris _uris;
    private readonly IAuthorizationService _authorizationService;
    private readonly GlobalAppSettings _appSettings;
    private readonly IObservable<TagCombinationListFileUpdateCheckComplete> _tagCombinationListFileUpdateCheckCompleteObservable;

    public TagsController(TagCombinationListService tagCombinationListService, IAuthorizationTokenAccessor authorizationTokenAccessor, IUris uris, IAuthorizationService authorizationService, IObservable<TagCombinationListFileUpdateCheckComplete> tagCombinationListFileUpdateCheckCompleteObservable, GlobalAppSettings appSettings)
    {
        _tagCombinationListService = tagCombinationListService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _uris = uris;
        _authorizationService = authorizationService;
        _tagCombinationListFileUpdateCheckCompleteObservable = tagCombinationListFileUpdateCheckCompleteObservable;
        _appSettings = appSettings;
    }

    /// <summary>
    /// When no document exists, the result keeps its defaults: AreTagsDefined false, LastUpdate at
    /// DateTime.MinValue and ManualTags null. AreTagsDefined is true only for a non-empty list.
    /// </summary>
    [Authorize]
    [HttpGet("")]
    public async Task<object> Get(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadTagCombinationListUi);
        var tagCombinationListDocument = await _tagCombinationListService.GetAsync(cancellationToken);

        var tagsHandler = new TagsHandler_Tags();
        if (tagCombinationListDocument != null)
        {
            tagsHandler.ManualTags = tagCombinationListDocument.TagCombinations;
            tagsHandler.LastUpdate = tagCombinationListDocument.UpdatedUtcTime.ToClockLocalTime();
            tagsHandler.AreTagsDefined = tagsHandler.ManualTags?.Any() == true;
        }

        return tagsHandler;
    }

    /// <summary>
    /// Fills the source type, file path, list URL and append flag. Tag text is loaded only for the
    /// manual source, so other sources leave ManualTags null.
    /// </summary>
    [Authorize]
    [HttpGet("editTags")]
    public async Task<object> EditTags(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadTagCombinationListUi);

        var sourceSettings = _tagCombinationListService.GetSourceSettings();
        var tagsHandler = new TagsHandler_EditTags
                          {
                              SourceType = sourceSettings.SourceType,
                              FileLocation = sourceSettings.SourceFilePath,
                              TagCombinationListUrl = _uris.TagCombinationList(),
                              AllowAppendTags = _appSettings.GetSnapshot().GetAllowAppendTags(),
                          };

        if (sourceSettings.SourceType == TagCombinationListSourceType.Manual)
        {
            var tagListDocument = await _tagCombinationListService.GetAsync(cancellationToken);
            // A manual source with no stored document gives an empty array rather than null.
            if (tagListDocument == null)
                tagsHandler.ManualTags = [];
            else
                tagsHandler.ManualTags = tagListDocument.UnparsedTagCombinations ?? tagListDocument.TagCombinations;
        }

        return tagsHandler;
    }

    /// <summary>
    /// Applies the edit form: the source type, then the tags or file path, then the append flag.
    /// </summary>
    [Authorize]
    [HttpPost("editTags")]
    public async Task EditTags(string inputType, string? fileLocation, string? manualTags, bool allowAppendTags)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadTagCombinationListUi);

        // This overload of Enum.TryParse is case-sensitive. A missing or unrecognised inputType
        // falls back to Manual.
        if (!Enum.TryParse<TagCombinationListSourceType>(inputType, out var sourceType))
            sourceType = TagCombinationListSourceType.Manual;

        // Any non-manual source requires the IsNotCloud policy to succeed for the current user.
        // Otherwise an InvalidOperationException is thrown before any setting is changed.
        if (sourceType != TagCombinationListSourceType.Manual && !(await _authorizationService.AuthorizeAsync(User, "IsNotCloud")).Succeeded)
            throw new InvalidOperationException("Only manual tag type is supported.");

        if (sourceType == TagCombinationListSourceType.File)
        {
            // The subscription is made before the source changes, so a completion signal raised
            // right after SetSourceSettingsAsync still sets the event. The subscription is
            // disposed when the using block ends.
            var fileUpdateCheckWaiter = new ManualResetEvent(false);
            using (_tagCombinationListFileUpdateCheckCompleteObservable.SafeSubscribe(_ => fileUpdateCheckWaiter.SafeSet()))
            {
                await _tagCombinationListService.SetSourceSettingsAsync(TagCombinationListSourceSettings.File(fileLocation), CancellationToken.None);
                // The wait is given a three-second timeout, and the cancellation token is None.
                await fileUpdateCheckWaiter.WaitOneAsync(TimeSpan.FromSeconds(3), CancellationToken.None);
            }
        }
        else
        {
            // The source is switched to Manual before the posted text is parsed into combinations
            // and saved.
            await _tagCombinationListService.SetSourceSettingsAsync(TagCombinationListSourceSettings.Manual, CancellationToken.None);
            var tagCombinationLists = Oblatix.CyveTor.Shared.Tags.TagsParser.LineParser.ParseTagCombinationLists(manualTags);
            await _tagCombinationListService.SaveAsync(tagCombinationLists, CancellationToken.None);
        }

        // Reached after either branch, once the source change is done. The updater is disposed
        // when the method ends.
        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        updater.SetAllowAppendTags(allowAppendTags);
        await updater.CommitAsync(CancellationToken.None);
    }
}

/// <summary>
/// Response for the edit form. ManualTags is filled only when SourceType is Manual.
/// </summary>
public class TagsHandler_EditTags
{
    public TagCombinationListSourceType SourceType { get; set; }
    public string? FileLocation { get; set; }
    public string[]? ManualTags { get; set; }
    public string? TagCombinationListUrl { get; set; }
    public bool AllowAppendTags { get; set; }
}

/// <summary>
/// Response for the tag list view. LastUpdate holds the document's update time after
/// ToClockLocalTime.
/// </summary>
public class TagsHandler_Tags
{
    public bool AreTagsDefined { get; set; }
    public DateTime LastUpdate { get; set; }
    public string[]? ManualTags { get; set; }
}
