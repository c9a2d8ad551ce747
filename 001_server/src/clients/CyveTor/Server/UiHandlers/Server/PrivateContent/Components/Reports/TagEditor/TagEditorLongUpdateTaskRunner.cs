/*
 * Runs a tag-editor update as a cancellable long-running task that reports its state through a
 * user notification. For each user the request selects, it finds that user's tag timeline publish
 * key, maps the request's CommonId to the user's own group or group list id, and calls the given
 * update with that id. Users without a publish key or a matching id are skipped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public class TagEditorLongUpdateTaskRunner(TagEditorService tagEditorService, ITagTimelineReader tagTimelineReader, IActivityReportDatabase database, IUserAccessor userAccessor, LongRunningTaskRunner longRunningTaskRunner)
{
	public delegate Task TagEditorUpdateDelegate(int userId, int groupId, CancellationToken cancellationToken);
		
	public void StartAndForget(TagEditorUpdateType updateType, ITagEditorUpdateRequest request, string updateName, string inProgressTranslationKey, string errorTranslationKey, string canceledTranslationKey, TagEditorUpdateDelegate updateAsync)
	{
		// Unique key such as "RenameTag/" followed by 32 hex digits; it names the task and also
		// serves as the notification and cancel key.
		string reportKey = updateName + "/" + Guid.NewGuid().ToString("N");
		// The notification goes to the user who made the request, not to the users being updated.
		longRunningTaskRunner.RunAsync(reportKey, CreateNotification.UserInProgress(userAccessor.User.UserId, reportKey, url: null, cancelKey: reportKey, contentTranslationKey: inProgressTranslationKey, errorContentTranslationKey: errorTranslationKey, translationValues: null), async cancellationToken =>
		{
			var userIds = await tagEditorService.GetUserIdsForTagEditingAsync(request.UserId, request.TeamId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			foreach (var userId in userIds)
			{
				string? publishKey = (await tagTimelineReader.GetTagTimelineAsync(userId, cancellationToken: cancellationToken).ConfigureAwait(continueOnCapturedContext: false))?.PublishKey;
				if (publishKey is null) continue;
				// Any other update type throws inside the task.
				var commonId = updateType switch
				{
					TagEditorUpdateType.Group => await database.EntityReportDatabase.GetGroupIdAsync(publishKey, request.CommonId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false),
					TagEditorUpdateType.GroupList => await database.EntityReportDatabase.GetGroupListIdAsync(publishKey, request.CommonId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false),
					_ => throw new ArgumentOutOfRangeException(nameof(updateType), updateType, null)
				};
				// With GroupList the delegate's groupId argument holds a group list id.
				if (commonId.HasValue) await updateAsync(userId, commonId.Value, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
		}, canceledContentTranslationKey: canceledTranslationKey);
	}
}
