/*
 * Checks a proposed category name against the custom categories held in a read-only settings
 * snapshot. The snapshot is tenant-scoped when multitenancy is enabled and global otherwise. A
 * duplicate gets a translated error message; otherwise the response carries a null Error. Nothing
 * is written.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

[UiRequest(UiRequestAccess.Administration)]
public record ValidateCategoryNameRequest(int? CategoryId, string CategoryName)
    : IRequest<ValidateCategoryNameResponse>;

/// <summary>
/// A null Error means the name is acceptable.
/// </summary>
public record ValidateCategoryNameResponse(string? Error);

/// <summary>
/// Validates that a category name does not collide with an existing one (case-insensitive).
/// </summary>
public class ValidateCategoryNameRequestHandler : IRequestHandler<ValidateCategoryNameRequest, ValidateCategoryNameResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly TranslationCache _translationCache;
    private readonly IMultitenancySettings _multitenancySettings;

    public ValidateCategoryNameRequestHandler(
        GlobalAppSettings appSettings,
        TranslationCache translationCache,
        IMultitenancySettings multitenancySettings)
    {
        _appSettings = appSettings;
        _translationCache = translationCache;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<ValidateCategoryNameResponse> Handle(ValidateCategoryNameRequest request, CancellationToken cancellationToken)
    {
        // A snapshot is enough here because the check only reads the settings and never commits.
        var snapshot = _multitenancySettings.Enabled
            ? _appSettings.GetSnapshot()
            : _appSettings.GetSnapshotForGlobalScope();

        var categories = snapshot.GetCustomCategories().ToArray();
        // The translation is loaded on every call, even when the name turns out to be unique.
        var translation = await _translationCache.GetTranslationAsync(returnEnglishWhenUnknown: false, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        // The category's own entry is skipped, so renaming it with different casing passes. For
        // example, with "Work" stored under id 1002, the request (1002, "WORK") is accepted. A
        // null CategoryId never equals a stored id, so (null, "work") is compared with every
        // category and is reported as a duplicate.
        var isDuplicate = categories.Any(c =>
            c.Id != request.CategoryId &&
            c.Name.Equals(request.CategoryName, StringComparison.OrdinalIgnoreCase));

        return isDuplicate
            ? new ValidateCategoryNameResponse(translation.Translate("administration.productivity.duplicateCategoryNameError"))
            : new ValidateCategoryNameResponse(null);
    }
}
