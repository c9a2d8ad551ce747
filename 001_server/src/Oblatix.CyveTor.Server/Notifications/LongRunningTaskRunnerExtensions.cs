/*
 * Shortcut for starting an untracked user task: it builds an in-progress user notification and
 * hands it to the runner with no single-instance key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Notifications;

public static class LongRunningTaskRunnerExtensions
{
	public static void StartAndForget(
		this LongRunningTaskRunner runner,
		int userId,
		string notificationKey,
		string inProgressNotificationTranslationKey,
		string errorContentTranslationKey,
		IReadOnlyDictionary<string, string> translationValues,
		Func<CancellationToken, Task> executeAsync)
	{
		// Url and cancel key are passed as null, so the in-progress notification carries neither.
		var inProgress = CreateNotification.UserInProgress(
			userId,
			notificationKey,
			null,
			null,
			inProgressNotificationTranslationKey,
			errorContentTranslationKey,
			translationValues);
		
		runner.StartAndForget(inProgress, executeAsync);
	}
}
