using Autofac;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Ai.Tagging;

/// <summary>
/// Runs AI tagging as a cancellable background notification task, so the day view can show a
/// "tagging in progress" indicator and the user can stop a run.
/// </summary>
public class AiTagBackgroundRunner
{
	/// <summary>Notification data key holding the processed day (yyyy-MM-dd).</summary>
	public const string DateKey = "date";

	/// <summary>Notification data key holding the timeline last change id the day's tags were saved at.</summary>
	public const string TagTimelineLastChangeIdKey = "tagTimelineLastChangeId";

	/// <summary>
	/// Placeholder in the translation values, set to the other user's display name.
	/// </summary>
	private const string UserNameValueKey = "{userName}";

	private readonly ILifetimeScope _rootLifetimeScope;
	private readonly LongRunningTaskRunner _taskRunner;
	private readonly LongRunningTaskCancellationManager _cancellationManager;

	public AiTagBackgroundRunner(ILifetimeScope rootLifetimeScope, LongRunningTaskRunner taskRunner,
		LongRunningTaskCancellationManager cancellationManager)
	{
		_rootLifetimeScope = rootLifetimeScope;
		_taskRunner = taskRunner;
		_cancellationManager = cancellationManager;
	}

	/// <summary>The cancellation manager key for a run tagging the given user's days.</summary>
	public static string Key(int userId)
	{
		// The key depends only on the tagged user, so a cancel for that user reaches the run
		// whoever started it.
		return $"AiTagging/{userId}";
	}

	/// <summary>Cancels the run tagging the given user's days, if one is running.</summary>
	public Task CancelAsync(int userId)
	{
		return _cancellationManager.CancelTaskAsync(Key(userId));
	}

	/// <summary>
	/// Starts tagging as a background task whose notification progresses to success or error.
	/// When tagging another user's timeline, pass that user as <paramref name="user"/> and the
	/// calling user as <paramref name="currentUserId"/>: the run tags the other user's days while
	/// the notification is assigned to the calling user.
	/// </summary>
	public void Start(ServerUser user, int currentUserId, DateOnly date)
	{
		// Fire and forget: the outcome reaches the caller only through the notification.
		_ = RunAsync(user, currentUserId, date);
	}

	/// <summary>
	/// Starts tagging and returns the task that completes when the run has finished.
	/// </summary>
	public Task<LongRunningTaskResult> RunAsync(ServerUser user, int currentUserId, DateOnly date)
	{
		var key = Key(user.UserId);
		// The "O" format of a DateOnly gives yyyy-MM-dd, as DateKey documents.
		var dateValue = date.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
		var forAnotherUser = user.UserId != currentUserId;
		var userName = forAnotherUser ? user.DisplayName : null;

		// Captured by the closures below. It stays null unless RunCoreAsync completed, and in that
		// case the success notification is left unchanged.
		AiTaggingResult? result = null;
		return _taskRunner.RunAsync(key,
			CreateNotification.UserInProgress(currentUserId, key, null, key,
				forAnotherUser ? "dayView.aiTaggingForUserInProgress" : "dayView.aiTaggingInProgress",
				forAnotherUser ? "dayView.aiTaggingForUserError" : "dayView.aiTaggingError",
				userName is null ? null : new Dictionary<string, string> { [UserNameValueKey] = userName })
				with { Data = new Dictionary<string, string> { [DateKey] = dateValue } },
			async ct =>
			{
				result = await RunCoreAsync(user, date, ct).ConfigureAwait(false);
			},
			successNotification => result is null ? successNotification : successNotification with
			{
				ContentTranslationKey = forAnotherUser ? "dayView.aiTaggingForUserSuccess" : "dayView.aiTaggingSuccess",
				Url = !forAnotherUser && result.TagTimelineKey is not null ? DayViewUrlHelper.Create(date, result.TagTimelineKey) : null,
				Data = new Dictionary<string, string>
				{
					[DateKey] = dateValue,
					[TagTimelineLastChangeIdKey] = result.TagTimelineLastChangeId ?? "",
				},
			},
			forAnotherUser ? "dayView.aiTaggingForUserCanceled" : "dayView.aiTaggingCanceled");
	}

	private async Task<AiTaggingResult> RunCoreAsync(ServerUser user, DateOnly date, CancellationToken cancellationToken)
	{
		// Resolved from a child of the root scope, so the service doesn't depend on the caller's
		// scope, which may end before this background run does.
		using var scope = _rootLifetimeScope.BeginLifetimeScope();
		var taggingService = scope.Resolve<AiTaggingService>();
		return await taggingService.RunAsync(user.UserId, date, cancellationToken).ConfigureAwait(false);
	}
}
