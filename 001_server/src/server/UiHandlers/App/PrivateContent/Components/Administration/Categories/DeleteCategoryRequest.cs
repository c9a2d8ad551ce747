/*
 * Deleting a custom category happens in two phases, each committed and disposed on its own. First,
 * an updater from the factory clears ManualCategoryId on every assignment whose CategoryId matches
 * the request. Then a settings updater rewrites the custom category list without that id. The
 * settings updater is tenant-scoped when multitenancy is enabled and global otherwise. Because the
 * assignment changes are committed before the settings are opened, they stay in place if the
 * second phase fails.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

[UiRequest(UiRequestAccess.Administration)]
public record DeleteCategoryRequest(int Id)
    : IRequest<Unit>;

/// <summary>
/// Clears the manual category from assignments that use the deleted category, then removes it from the custom categories.
/// </summary>
public class DeleteCategoryRequestHandler : IRequestHandler<DeleteCategoryRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;

    public DeleteCategoryRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IMultitenancySettings multitenancySettings,
        AssignmentUpdaterFactory assignmentUpdaterFactory)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
    }

    public async Task<Unit> Handle(DeleteCategoryRequest request, CancellationToken cancellationToken)
    {
        // The token is checked before either updater is opened.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Modify);

        using (var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
        {
            // Assignments are chosen by CategoryId. The with copy clears only ManualCategoryId and
            // keeps every other field.
            foreach (var assignment in assignmentUpdater.GetAssignments().Where(a => a.Value.CategoryId == request.Id))
            {
                assignmentUpdater.Update(assignment.Key, assignment.Value with { ManualCategoryId = null });
            }

            // One commit after the loop writes all the cleared assignments together. If nothing
            // matched, the commit still runs.
            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        // The same scope choice appears in the save and validate handlers, so all three see the
        // same category list.
        using (var appSettingsUpdater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
        {
            // Each remaining category is reformatted into settings form. If no category has the
            // requested id, the list is written back unchanged.
            appSettingsUpdater.SetCustomCategories(appSettingsUpdater.GetCustomCategories().Where(c => c.Id != request.Id).Select(ProductivitySettingsFormatter.FormatCustomCategory));
            await appSettingsUpdater.CommitAsync(cancellationToken);
        }

        return Unit.Value;
    }
}
