/*
 * Reads and replaces tag combination lists for API controllers. A read returns either the current
 * user's combinations or, for an authorized caller, all of them. It sets an ETag built from the
 * list hash, so an unchanged list answers 304. A write accepts a list not tied to any user plus
 * per-user lists, stores them only when the source type is Manual, and answers with the saved list
 * as the current user sees it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.TagCombinationLists;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Tags;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class TagCombinationListControllerHelper
{
    private readonly TagCombinationListService _tagCombinationListService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUris _uris;
    private readonly IUserAccessor _userAccessor;

    public TagCombinationListControllerHelper(TagCombinationListService tagCombinationListService, IAuthorizationTokenAccessor authorizationTokenAccessor, IUris uris, IUserAccessor userAccessor)
    {
        _tagCombinationListService = tagCombinationListService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _uris = uris;
        _userAccessor = userAccessor;
    }

    public async Task<IActionResult> GetTagCombinationListAsync(bool? getAll, HttpContext httpContext, CancellationToken cancellationToken)
    {
        if (getAll == true)
        {
            // Reading every user's combinations needs Read permission on the request's token, and
            // this is checked before any data is loaded.
            _authorizationTokenAccessor.Token!.AssertAuthorized( Operation.Read);
        }

        var (hash, tagCombinations) = getAll == true
            ? await _tagCombinationListService.GetAllTagCombinationsAsync(cancellationToken).ConfigureAwait(false)
            : await _tagCombinationListService.GetUserTagCombinationsAsync(_userAccessor.User, cancellationToken).ConfigureAwait(false);

        // Example: hash abc becomes the quoted tag "abc". The ETag header is set before the
        // comparison, so a 304 response carries it too. If-None-Match must equal the tag exactly,
        // so a list of tags or a weak tag will not match.
        var etag = CreateETag(hash);
        var ifNoneMatch = httpContext.Request.Headers[Microsoft.Net.Http.Headers.HeaderNames.IfNoneMatch];
        httpContext.Response.Headers.Append(Microsoft.Net.Http.Headers.HeaderNames.ETag, etag);
        if (ifNoneMatch == etag)
        {
            return new StatusCodeResult(StatusCodes.Status304NotModified);
        }

        var tagCombinationListResource = V3TagCombinationListResource.Create(_uris, tagCombinations);

        return new ObjectResult(tagCombinationListResource);
    }

    public async Task<IActionResult> SetTagCombinationListAsync(V3TagCombinationListResource tagCombinationList)
    {
        var tagCombinationLists = new Dictionary<string[], string[]>();
        if (tagCombinationList == null)
        {
            return new ObjectResult("Invalid tag combination list.") { StatusCode = StatusCodes.Status400BadRequest };
        }

        if (tagCombinationList.TagCombinations != null)
        {
            // The empty user array keys the list that is not tied to any user.
            tagCombinationLists.Add([], tagCombinationList.TagCombinations);
        }

        if (tagCombinationList.UserTagCombinationLists != null)
        {
            foreach (var userTagCombinationList in tagCombinationList.UserTagCombinationLists)
            {
                // Array keys compare by reference, so lists naming the same users in separate
                // arrays are kept as separate entries.
                tagCombinationLists.Add(userTagCombinationList.Users, userTagCombinationList.TagCombinations);
            }
        }

        if (_tagCombinationListService.GetSourceSettings().SourceType != TagCombinationListSourceType.Manual)
        {
            return new ObjectResult("Tag combination source type is not set to 'Manual'. ") { StatusCode = StatusCodes.Status400BadRequest };
        }

        TagCombinationListDocument doc;
        try
        {
            // CancellationToken.None means a save that has started runs to completion. A bad tag
            // name becomes a 400 response carrying the exception message.
            doc = await _tagCombinationListService.SaveAsync(tagCombinationLists, CancellationToken.None);
        }
        catch (InvalidTagNameException ex)
        {
            return new ObjectResult("Cannot store tag combination list. " + ex.Message) { StatusCode = StatusCodes.Status400BadRequest };
        }

        // Reads the current user's view from the document just saved, so the response shows what
        // this call stored.
        var (_, hierarchicalTags) = await _tagCombinationListService.GetUserTagCombinationsAsync(doc, _userAccessor.User, CancellationToken.None).ConfigureAwait(false);
        var tagCombinationListResource = V3TagCombinationListResource.Create(_uris, hierarchicalTags);

        return new ObjectResult(tagCombinationListResource);
    }

    private static string CreateETag(string hash)
    {
        return $"\"{hash}\"";
    }
}
