/*
 * Starts a background rename of a tag combination and returns at once, without waiting for the
 * rename to finish.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public class RenameTagCombinationRequestHandler(TagEditorService tagEditorService, TagEditorLongUpdateTaskRunner tagEditorLongUpdateTaskRunner) : IRequestHandler<RenameTagCombinationRequest, Unit>
{
	public Task<Unit> Handle(RenameTagCombinationRequest request, CancellationToken cancellationToken)
	{
		// The update name becomes "RenameTagCombination"; the runner maps CommonId to each user's
		// group list id and passes it as groupListId, with its own token instead of the request's.
		tagEditorLongUpdateTaskRunner.StartAndForget(TagEditorUpdateType.GroupList, request, nameof(RenameTagCombinationRequest).Replace("Request", string.Empty), "tagEditor.tagCombinationRenameInProgress", "tagEditor.tagCombinationRenameError", "tagEditor.tagCombinationRenameCanceled", (int userId, int groupListId, CancellationToken updateCancellationToken) => tagEditorService.RenameTagCombination(groupListId, request.NewName, userId, updateCancellationToken));
		return Task.FromResult(Unit.Value);
	}
}
