/*
 * Builds the localized text labels an invoice layout needs. The handler checks that the caller may
 * perform the SendInvoice operation, loads the current translation from the shared
 * TranslationCache, and reads sixteen fixed "invoicing.*" keys from its mapper. Each key fills
 * exactly one field of GetInvoiceTranslationLabelsModel, which is returned inside the response.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

/// <summary>
/// One string per caption on an invoice; field order must match the positional constructor used by
/// the handler below.
/// </summary>
public record GetInvoiceTranslationLabelsModel(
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

/// <summary>
/// Holds no state of its own beyond the injected cache and token accessor, so one instance can
/// serve repeated requests.
/// </summary>
public class GetInvoiceTranslationLabelsRequestHandler : IRequestHandler<GetInvoiceTranslationLabelsRequest, GetInvoiceTranslationLabelsResponse>
{
    private readonly TranslationCache _translationCache;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public GetInvoiceTranslationLabelsRequestHandler(TranslationCache translationCache, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _translationCache = translationCache;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<GetInvoiceTranslationLabelsResponse> Handle(GetInvoiceTranslationLabelsRequest request, CancellationToken cancellationToken)
    {
        // The permission check runs before any translation is loaded.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.SendInvoice);

        // The mapper comes from this cached translation, so labels reflect whatever translation
        // the cache currently holds.
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        var mapper = translation.Mapper;

        // Named arguments tie each key to its field; a new label needs both a record parameter and
        // a matching key here.
        return new GetInvoiceTranslationLabelsResponse(
            new GetInvoiceTranslationLabelsModel(
                From: mapper.GetValueOrDefault("invoicing.from"),
                BillTo: mapper.GetValueOrDefault("invoicing.billTo"),
                InvoiceNumber: mapper.GetValueOrDefault("invoicing.invoiceNumber"),
                Reference: mapper.GetValueOrDefault("invoicing.reference"),
                InvoiceDate: mapper.GetValueOrDefault("invoicing.invoiceDate"),
                DueDate: mapper.GetValueOrDefault("invoicing.dueDate"),
                Discount: mapper.GetValueOrDefault("invoicing.discount"),
                Description: mapper.GetValueOrDefault("invoicing.description"),
                TaxName: mapper.GetValueOrDefault("invoicing.taxName"),
                Quantity: mapper.GetValueOrDefault("invoicing.quantity"),
                Rate: mapper.GetValueOrDefault("invoicing.rate"),
                Amount: mapper.GetValueOrDefault("invoicing.amount"),
                Subtotal: mapper.GetValueOrDefault("invoicing.subtotal"),
                TotalBeforeTax: mapper.GetValueOrDefault("invoicing.totalBeforeTax"),
                Total: mapper.GetValueOrDefault("invoicing.total"),
                Notes: mapper.GetValueOrDefault("invoicing.notes")));
    }
}
