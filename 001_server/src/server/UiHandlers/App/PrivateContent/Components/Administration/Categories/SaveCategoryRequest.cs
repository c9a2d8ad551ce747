/*
 * Creates or updates a custom category in the app settings. The settings are tenant-scoped when
 * multitenancy is enabled and global otherwise. A null Id means create, and the handler gives the
 * new category the next free id. Any other Id replaces the entry with that id. The whole list is
 * rebuilt, passed to SetCustomCategories and committed once. Names are not checked for duplicates
 * here.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

[UiRequest(UiRequestAccess.Administration)]
public record SaveCategoryRequest(int? Id, string CategoryName, string Color)
    : IRequest<Unit>;

/// <summary>
/// Saves (creates or updates) a custom category in the settings.
/// </summary>
public class SaveCategoryRequestHandler : IRequestHandler<SaveCategoryRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;

    public SaveCategoryRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IMultitenancySettings multitenancySettings)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<Unit> Handle(SaveCategoryRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Modify);

        using var appSettingsUpdater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        // The list is materialized once so it can serve both the Max lookup and the rebuilt list.
        var customCategories = appSettingsUpdater.GetCustomCategories().ToArray();

        if (request.Id is null)
        {
            // The new id is the highest existing id plus one, or 1001 when there are no
            // categories. For example, ids 1001 and 1004 give 1005. Deleted ids below the maximum
            // are never reused.
            var newCategory = new CustomCategorySettings(
                customCategories.Any() ? customCategories.Max(c => c.Id) + 1 : 1001,
                request.CategoryName,
                request.Color);

            appSettingsUpdater.SetCustomCategories(customCategories.Select(ProductivitySettingsFormatter.FormatCustomCategory).Append(newCategory));
        }
        else
        {
            // If no category has the requested id, nothing is replaced and nothing is appended,
            // but the unchanged list is still committed.
            appSettingsUpdater.SetCustomCategories(customCategories
                .Select(ProductivitySettingsFormatter.FormatCustomCategory)
                .Select(c => c.Id == request.Id
                    ? new CustomCategorySettings(request.Id.Value, request.CategoryName, request.Color)
                    : c));
        }

        await appSettingsUpdater.CommitAsync(cancellationToken);

        return Unit.Value;
    }
}
