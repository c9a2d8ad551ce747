using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

/// <summary>
/// Saves invoice detail translations to global app settings.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record SaveInvoiceTranslationsRequest(
    SaveInvoiceTranslationsModel Translations) : IRequest<Unit>;

public class SaveInvoiceTranslationsRequestHandler : IRequestHandler<SaveInvoiceTranslationsRequest, Unit>
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TranslationCache _translationCache;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public SaveInvoiceTranslationsRequestHandler(
        GlobalAppSettings globalAppSettings,
        IMultitenancySettings multitenancySettings,
        TranslationCache translationCache,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _globalAppSettings = globalAppSettings;
        _multitenancySettings = multitenancySettings;
        _translationCache = translationCache;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Unit> Handle(SaveInvoiceTranslationsRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(
            Operation.ModifyingGlobalSettings);

        using var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var model = request.Translations;
        updater.SetInvoiceTranslations(new InvoiceTranslations(
            From: model.From,
            BillTo: model.BillTo,
            InvoiceNumber: model.InvoiceNumber,
            Reference: model.Reference,
            InvoiceDate: model.InvoiceDate,
            DueDate: model.DueDate,
            Discount: model.Discount,
            Description: model.Description,
            TaxName: model.TaxName,
            Quantity: model.Quantity,
            Rate: model.Rate,
            Amount: model.Amount,
            Subtotal: model.Subtotal,
            TotalBeforeTax: model.TotalBeforeTax,
            Total: model.Total,
            Notes: model.Notes));
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        _translationCache.Invalidate();

        return Unit.Value;
    }
}

public record SaveInvoiceTranslationsModel(
    string From,
    string BillTo,
    string InvoiceNumber,
    string Reference,
    string InvoiceDate,
    string DueDate,
    string Discount,
    string Description,
    string TaxName,
    string Quantity,
    string Rate,
    string Amount,
    string Subtotal,
    string TotalBeforeTax,
    string Total,
    string Notes);
