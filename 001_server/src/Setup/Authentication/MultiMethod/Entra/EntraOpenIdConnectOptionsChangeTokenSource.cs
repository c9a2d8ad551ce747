using System.Reactive.Linq;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// Notifies the Entra option consumers about changes of the Entra settings, and only about those.
/// </summary>
internal class EntraOpenIdConnectOptionsChangeTokenSource
    : IOptionsChangeTokenSource<OpenIdConnectOptions>, IDisposable
{
    private readonly ILogger<EntraOpenIdConnectOptionsChangeTokenSource> _logger;

    // Replaced and cancelled as a whole unit when the settings change.
    private CancellationTokenSource _changed = new();
    private readonly IDisposable _subscription;
    private EntraConfiguration? _current;
    /// <summary>
    /// The encrypted stored value, so a decrypt failure is logged once per stored value, not on
    /// every settings change.
    /// </summary>
    private string? _storedSecret;

    public EntraOpenIdConnectOptionsChangeTokenSource(
        GlobalAppSettings appSettings,
        ILogger<EntraOpenIdConnectOptionsChangeTokenSource> logger)
    {
        _logger = logger;
        // Seeds the current state before subscribing, so the first notification is compared
        // against it; no reload on construction.
        Update(appSettings.GetSnapshot());
        _subscription = appSettings.Subscribe(OnSettingsChanged);
    }

    /// <summary>
    /// Must equal the scheme name, so only the Entra options are invalidated.
    /// </summary>
    public string Name => "MultiMethodEntra";

    public IChangeToken GetChangeToken() => new CancellationChangeToken(_changed.Token);

    public void Dispose()
    {
        _subscription.Dispose();
    }

    private void OnSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
    {
        if (Update(snapshot))
        {
            Reload();
        }
    }

    /// <summary>Tells the option consumers that Entra's option values have changed.</summary>
    internal void Reload()
    {
        // Swapped before cancelling, so a consumer that re-registers from the cancel callback gets
        // the new, live token.
        var changed = Interlocked.Exchange(ref _changed, new CancellationTokenSource());
        changed.Cancel();
    }

    /// <returns>Whether the Entra settings differ from the ones seen before.</returns>
    private bool Update(IGlobalAppSettingsSnapshot snapshot)
    {
        var configuration = snapshot.GetEntraConfiguration(out var secretException);

        // The secret is encrypted at rest, so a value encrypted with another key fails to decrypt.
        // Recorded only once per stored value.
        var storedSecret = snapshot.GetAuthenticationMethods()
            .GetValueOrDefault("entra")?.ClientSecret;
        // The record compares by value, but a failed decrypt always yields an empty secret. Two
        // different undecryptable stored values would compare equal, so the stored value is
        // compared too.
        if (secretException != null
            && (configuration != _current || storedSecret != _storedSecret))
        {
            _logger.LogWarning(secretException,
                "The Entra client secret cannot be decrypted, so Entra sign-in is not available.");
        }

        // Only a change of the decrypted configuration reloads the options; a new stored secret
        // that still fails to decrypt would build the same options.
        var configurationChanged = configuration != _current;
        _current = configuration;
        _storedSecret = storedSecret;
        return configurationChanged;
    }
}
