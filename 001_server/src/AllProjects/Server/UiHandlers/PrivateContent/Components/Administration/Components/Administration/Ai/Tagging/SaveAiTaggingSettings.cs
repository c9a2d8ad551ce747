/*
 * Saves AI tagging settings, then either starts or cancels a background job that confirms all
 * draft tags. The handler checks permission and requires a review period of 1 to 7 days, builds
 * AiTaggingSettings and commits them through a tenant or global updater. If tagging is enabled and
 * review is disabled, it starts a fire-and-forget long-running task. Otherwise it cancels any task
 * stored under the same key. Start and cancel share one key per tenant user, so a later save can
 * stop a job started by an earlier one.
 */
using Oblatix.CyveTor.Server.Ai.Tagging;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ai.Tagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Localization;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Tagging;

[UiRequest]
public record SaveAiTaggingSettingsRequest(
    bool Enabled,
    AiTagReviewModeModel ReviewMode,
    int AutoAcceptAfterDays) : IRequest<Unit>;

public class SaveAiTaggingSettingsRequestHandler : IRequestHandler<SaveAiTaggingSettingsRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor;
    private readonly ITenantAccessor _tenantAccessor;
    private readonly LongRunningTaskRunner _longRunningTaskRunner;
    private readonly LongRunningTaskCancellationManager _cancellationManager;
    private readonly IScopedTaskRunner _scopedTaskRunner;

    public SaveAiTaggingSettingsRequestHandler(
        GlobalAppSettings appSettings,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        ITenantAccessor tenantAccessor,
        LongRunningTaskRunner longRunningTaskRunner,
        LongRunningTaskCancellationManager cancellationManager,
        IScopedTaskRunner scopedTaskRunner)
    {
        _appSettings = appSettings;
        _multitenancySettings = multitenancySettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _tenantAccessor = tenantAccessor;
        _longRunningTaskRunner = longRunningTaskRunner;
        _cancellationManager = cancellationManager;
        _scopedTaskRunner = scopedTaskRunner;
    }

    public async Task<Unit> Handle(SaveAiTaggingSettingsRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageSettings);
        // Runs before anything is written: 0 or 8 is rejected, while 1 and 7 are accepted.
        if (request.AutoAcceptAfterDays is < 1 or > 7)
        {
            throw new OperationValidationException(
                "Review period must be between 1 and 7 days.",
                "AiTagging/InvalidReviewDays");
        }

        var saved = new AiTaggingSettings(
            request.Enabled,
            request.ReviewMode.ToReviewSettings(request.AutoAcceptAfterDays));

        // The using block ends after the commit, so the draft job below is started or cancelled
        // only once the new settings are stored.
        using (var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
        {
            updater.SetAiTaggingSettings(saved);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        var confirmAllKey = ConfirmAllDraftsKey(_tenantAccessor.Tenant);
        // The job runs only when tagging is on and the review settings exist with Enabled false.
        // For example, Enabled true with review off starts it, while tagging off or a null Review
        // cancels it.
        var shouldConfirmExistingDrafts = saved is not null
            && saved.Enabled
            && saved.Review is { Enabled: false };

        if (shouldConfirmExistingDrafts)
        {
            StartConfirmingAllDrafts(confirmAllKey, _userAccessor.User);
        }
        else
        {
            // Stops a confirm-all job that is still running for this key, for example when review
            // is switched back on.
            await _cancellationManager.CancelTaskAsync(confirmAllKey).ConfigureAwait(false);
        }

        return Unit.Value;
    }

    /// <summary>
    /// A tenant with UserId 42 gets "AiTagConfirmAllDrafts/42". A tenant without one uses the
    /// shared "AiTagConfirmAllDrafts".
    /// </summary>
    private static string ConfirmAllDraftsKey(Tenant tenant)
    {
        var userId = tenant.UserId;
        return userId.HasValue
            ? $"AiTagConfirmAllDrafts/{userId.GetValueOrDefault()}"
            : "AiTagConfirmAllDrafts";
    }

    private void StartConfirmingAllDrafts(string key, ServerUser administrator)
    {
        // The in-progress notification goes to the administrator and uses the task key as its
        // identifier. It names the translation keys shown while the job runs and if it fails.
        var notification = CreateNotification.UserInProgress(
            administrator.UserId,
            key,
            null,
            key,
            "administration.ai.tagging.confirmAllInProgress",
            "administration.ai.tagging.confirmAllError",
            null);

        try
        {
            // The work resolves AiTaggingService inside its own scope and receives the runner's
            // token ct rather than the request token. The success notification is a copy of the
            // in-progress one with the success translation key.
            _longRunningTaskRunner.StartAndForget(
                key,
                notification,
                ct => _scopedTaskRunner.ExecuteAsync<AiTaggingService>(
                    service => service.ConfirmAllDraftsAsync(administrator, ct),
                    ct),
                successNotification => successNotification with
                {
                    ContentTranslationKey = "administration.ai.tagging.confirmAllSuccess",
                });
        }
        catch (TaskAlreadyRunningException)
        {
        }
    }
}
