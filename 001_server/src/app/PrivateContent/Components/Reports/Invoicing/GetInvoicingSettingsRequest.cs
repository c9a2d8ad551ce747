/*
 * Returns the application's invoicing defaults to an authorized caller. The handler checks the
 * SendInvoice permission, reads a settings snapshot, and converts any InvoicingDefaults it finds
 * into a model, or returns a null model when none exist.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

public record GetInvoicingSettingsModel(int? DefaultRate, bool? CurrencySignPositionRight, InvoiceCurrencyModel? Currency)
{
    /// <summary>
    /// A null Currency stays null; InvoiceCurrencyModel.Create is only called when a currency is
    /// set.
    /// </summary>
    public static GetInvoicingSettingsModel Create(InvoicingDefaults settings)
    {
        return new GetInvoicingSettingsModel(
            settings.Rate,
            settings.CurrencySignPositionRight,
            settings.Currency is { } currency ? InvoiceCurrencyModel.Create(currency) : null);
    }
}

/// <summary>
/// Settings is null when no invoicing defaults are configured, so callers must handle that case.
/// </summary>
public record GetInvoicingSettingsResponse(GetInvoicingSettingsModel? Settings);

public class GetInvoicingSettingsRequestHandler : IRequestHandler<GetInvoicingSettingsRequest, GetInvoicingSettingsResponse>
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public GetInvoicingSettingsRequestHandler(GlobalAppSettings globalAppSettings, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _globalAppSettings = globalAppSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public Task<GetInvoicingSettingsResponse> Handle(GetInvoicingSettingsRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.SendInvoice);
        var settings = _globalAppSettings.GetSnapshot(null, false).GetInvoicingSettings();
        // The work is synchronous, so the result is wrapped with Task.FromResult.
        var response = new GetInvoicingSettingsResponse(settings is null ? null : GetInvoicingSettingsModel.Create(settings));
        return Task.FromResult(response);
    }
}

/// <summary>
/// This marks the request for authenticated UI callers; the handler also requires the SendInvoice
/// operation.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetInvoicingSettingsRequest : IRequest<GetInvoicingSettingsResponse>;
