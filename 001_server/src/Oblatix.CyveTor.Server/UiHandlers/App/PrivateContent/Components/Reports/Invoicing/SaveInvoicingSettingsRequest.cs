using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

/// <summary>
/// Saves invoicing settings.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record SaveInvoicingSettingsRequest(
    bool SetDefault,
    int? DefaultRate,
    bool? CurrencySignPositionRight,
    InvoiceCurrencyModel? Currency) : IRequest<Unit>;

public class SaveInvoicingSettingsRequestHandler : IRequestHandler<SaveInvoicingSettingsRequest, Unit>
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public SaveInvoicingSettingsRequestHandler(
        GlobalAppSettings globalAppSettings,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _globalAppSettings = globalAppSettings;
        _multitenancySettings = multitenancySettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Unit> Handle(SaveInvoicingSettingsRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(
            Operation.ModifyingGlobalSettings);

        using var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var defaults = request.SetDefault
            ? new InvoicingDefaults(
                request.DefaultRate,
                request.CurrencySignPositionRight,
                request.Currency is null
                    ? null
                    : new Currency(
                        request.Currency.Code,
                        request.Currency.Number,
                        request.Currency.DecimalDigits,
                        request.Currency.EnglishName,
                        request.Currency.Symbol))
            : null;
        updater.SetInvoicingSettings(defaults);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
