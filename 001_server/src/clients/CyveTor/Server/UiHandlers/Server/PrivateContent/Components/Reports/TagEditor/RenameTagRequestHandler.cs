/*
 * Starts a background rename of a single tag and returns Unit before the rename has run.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public class RenameTagRequestHandler(TagEditorService tagEditorService, TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner) : IRequestHandler<RenameTagRequest, Unit>
{
	public Task<Unit> Handle(RenameTagRequest request, CancellationToken cancellationToken)
	{
		// Group makes the runner map CommonId to each user's group id; the update name is
		// "RenameTag", and the rename runs under the runner's token, not the request's.
		tagEditorLongUpdateTaskRunner.StartAndForget(TagEditorUpdateType.Group, request, nameof(RenameTagRequest).Replace("Request", string.Empty), "tagEditor.tagRenameInProgress", "tagEditor.tagRenameError", "tagEditor.tagRenameCanceled", (int userId, int groupId, CancellationToken updateCancellationToken) => tagEditorService.RenameTag(groupId, request.NewName, userId, updateCancellationToken));
		return Task.FromResult(Unit.Value);
	}
}
