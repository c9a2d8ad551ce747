using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

/// <summary>
/// Saves the invoice tax catalog into global app settings.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record SaveInvoiceTaxesRequest(SaveInvoiceTaxModel[] Taxes) : IRequest<Unit>;

public class SaveInvoiceTaxesRequestHandler : IRequestHandler<SaveInvoiceTaxesRequest, Unit>
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public SaveInvoiceTaxesRequestHandler(
        GlobalAppSettings globalAppSettings,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _globalAppSettings = globalAppSettings;
        _multitenancySettings = multitenancySettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Unit> Handle(SaveInvoiceTaxesRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(
            Operation.ModifyingGlobalSettings);

        using var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        var taxes = request.Taxes
            .Select(t => new InvoiceTax(t.Id ?? System.Guid.NewGuid().ToString(), t.Name, t.Rate))
            .ToArray();

        updater.SetInvoicingTaxes(taxes);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
