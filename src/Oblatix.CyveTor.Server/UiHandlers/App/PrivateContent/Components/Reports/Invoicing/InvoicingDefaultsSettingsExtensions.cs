using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

/// <summary>
/// The invoicing defaults (setting <c>invoicing.defaults</c>); none where they were not set or were cleared.
/// </summary>
public static class InvoicingDefaultsSettingsExtensions
{
    private const string DefaultsKey = "invoicing.defaults";

    public static InvoicingDefaults? GetInvoicingSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<InvoicingDefaults?>(DefaultsKey);

    public static void SetInvoicingSettings(this IGlobalAppSettingsWriter writer, InvoicingDefaults? defaults) => writer.Update(DefaultsKey, defaults);
}
