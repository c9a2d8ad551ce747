/*
 * Runs the copying of auto tags to tags for one user as a long-running task, over a date range or
 * a single day. Both paths call TransferAsync, which resolves ServerTransferAutoTagsToTagsService
 * in its own scope and returns its result code. Progress is shown through a notification keyed by
 * the target user. Daily runs also pick their success message from the result code and link to
 * that day's view.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.ServerTagging
{
    public class AutoTagTransferBackgroundRunner
    {
        public const string DailySuccessKey = "dayView.dailyCopyAutoTagsToTagsSuccess";
        public const string DailySomeTagsNotAllowedKey = "dayView.dailyCopyAutoTagsToTagsSomeTagsNotAllowed";
        public const string DailyFailedKey = "dayView.dailyCopyAutoTagsToTagsFailed";
        private const string CanceledKey = "dayView.copyAutoTagsToTagsCanceled";

        private readonly LongRunningTaskRunner _taskRunner;
        private readonly IScopedTaskRunner _scopedTaskRunner;

        public AutoTagTransferBackgroundRunner(LongRunningTaskRunner taskRunner, IScopedTaskRunner scopedTaskRunner)
        {
            _taskRunner = taskRunner;
            _scopedTaskRunner = scopedTaskRunner;
        }

        /// <summary>
        /// Range runs and daily runs for the same user get the same task key, for example
        /// "TransferAutoTagsToTags/42" for user 42.
        /// </summary>
        public static string Key(int userId) => $"TransferAutoTagsToTags/{userId}";

        /// <summary>
        /// CreateDailyFailedNotification uses this same key as the in-progress notification.
        /// </summary>
        public static string NotificationKey(int userId) => $"TransferAutoTagsToTagsForRange/{userId}";

        /// <summary>
        /// The task returned by RunAsync is discarded. The progress notification goes to
        /// currentUserId but is keyed by the target user's id, so one user can start a transfer for
        /// another user.
        /// </summary>
        public void StartRange(ServerUser user, int currentUserId, DateOnly from, DateOnly to, TagMode tagMode, string autoTagTimelineKey)
        {
            _taskRunner.RunAsync(
                Key(user.UserId),
                CreateInProgressNotification(user.UserId, currentUserId),
                ct => TransferAsync(user, from, to, tagMode, autoTagTimelineKey, ct),
                canceledContentTranslationKey: CanceledKey);
        }

        public Task<LongRunningTaskResult> RunDayAsync(ServerUser user, DateOnly date, string autoTagTimelineKey, string tagTimelineKey)
        {
            // The work delegate assigns this captured variable, and the success-notification
            // factory reads it. SomeTagsNotAllowed selects its own message; any other code shows
            // the plain success message.
            var resultCode = TransferAutoTagsToTagsResultCode.Success;

            return _taskRunner.RunAsync(
                Key(user.UserId),
                CreateInProgressNotification(user.UserId, user.UserId) with
                {
                    ErrorContentTranslationKey = DailyFailedKey,
                    TranslationValues = DateValues(date)
                },
                async ct =>
                {
                    // A daily run is a range of one day (from equals to) with TagMode.Both.
                    resultCode = await TransferAsync(user, date, date, TagMode.Both, autoTagTimelineKey, ct).ConfigureAwait(false);
                },
                successNotification => successNotification with
                {
                    ContentTranslationKey = resultCode == TransferAutoTagsToTagsResultCode.SomeTagsNotAllowed ? DailySomeTagsNotAllowedKey : DailySuccessKey,
                    Url = DayViewUrlHelper.Create(date, tagTimelineKey)
                },
                canceledContentTranslationKey: CanceledKey);
        }

        /// <summary>
        /// Builds a standalone error notification for a failed daily run. It uses the same key and
        /// date placeholder as the in-progress notification.
        /// </summary>
        public static CreateNotification CreateDailyFailedNotification(int userId, DateOnly date)
        {
            return CreateNotification.User(userId, NotificationKey(userId), NotificationType.Error, null, DailyFailedKey, DateValues(date));
        }

        private static Dictionary<string, string?> DateValues(DateOnly date)
        {
            // The "O" format gives a DateOnly as yyyy-MM-dd in the invariant culture. The result
            // fills the "{date}" placeholder in the translations.
            return new Dictionary<string, string?>
            {
                ["{date}"] = date.ToString("O", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// The in-progress and error translation keys set here are the defaults. RunDayAsync
        /// overrides the error key.
        /// </summary>
        private static CreateNotification CreateInProgressNotification(int userId, int currentUserId)
        {
            return CreateNotification.UserInProgress(
                currentUserId,
                NotificationKey(userId),
                null,
                Key(userId),
                "dayView.copyAutoTagsToTagsInProgress",
                "dayView.copyAutoTagsToTagsError", null);
        }

        private async Task<TransferAutoTagsToTagsResultCode> TransferAsync(ServerUser user, DateOnly from, DateOnly to, TagMode tagMode, string autoTagTimelineKey, CancellationToken cancellationToken)
        {
            var resultCode = TransferAutoTagsToTagsResultCode.Success;
            // The service is resolved in its own scope for each call. Its result is copied out
            // through the captured variable.
            await _scopedTaskRunner.ExecuteAsync<ServerTransferAutoTagsToTagsService>(async service =>
                {
                    resultCode = await service.TransferAutoTagsToTagsAsync(from, to, user, tagMode, autoTagTimelineKey, cancellationToken).ConfigureAwait(false);
                },
                cancellationToken).ConfigureAwait(false);
            return resultCode;
        }
    }
}
