/*
 * Administration handlers for sign-in methods: each request record is paired with a handler that
 * first asserts the caller's permission and then reads or writes application settings or calls an
 * authentication service. Setting the default method and requesting a sign-in system switch both
 * take a settings updater, write to it, commit, and dispose it in a finally block. Syncing checks
 * the method against the syncable types in the global settings before handing off to the
 * scheduler. The Entra test validates the submitted credentials, runs a live connection test, logs
 * any failure and returns translated text.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;

[UiRequest(UiRequestAccess.Administration)]
public record SetDefaultSignInMethodRequest(string MethodType) : IRequest<Unit>;

public class SetDefaultSignInMethodRequestHandler : IRequestHandler<SetDefaultSignInMethodRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly AuthMethodRegistry _authMethodRegistry;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public SetDefaultSignInMethodRequestHandler(
        GlobalAppSettings appSettings,
        AuthMethodRegistry authMethodRegistry,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _appSettings = appSettings;
        _authMethodRegistry = authMethodRegistry;
        _multitenancySettings = multitenancySettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Unit> Handle(SetDefaultSignInMethodRequest request, CancellationToken cancellationToken)
    {
        // Authorization is asserted before an updater is taken, so a rejected caller never opens
        // one.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.AccountAdministrator);

        // In multitenant mode the default is written for the current tenant; otherwise for the global scope.
        IGlobalAppSettingsUpdater updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        // The finally block disposes the updater even when the provider lookup or the offered
        // check throws; in that case CommitAsync is never reached.
        try
        {
            // An unknown method type yields an InvalidOperationException, while a known but not
            // offered method yields a validation error below.
            var provider = _authMethodRegistry.FindProvider(request.MethodType)
                ?? throw new InvalidOperationException($"Unknown sign-in method '{request.MethodType}'.");

            // The offered check reads through the same updater that will be written, so it judges
            // the method in the scope being changed, tenant or global.
            if (!_authMethodRegistry.IsOffered(provider.MethodType, updater))
            {
                throw new ArgumentValidationException("Only an offered sign-in method can be set as default.");
            }

            // The provider's MethodType is stored rather than the raw request string.
            updater.SetDefaultAuthMethod(provider.MethodType);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            return Unit.Value;
        }
        finally
        {
            updater?.Dispose();
        }
    }
}

[UiRequest(UiRequestAccess.Administration)]
public record SwitchSignInSystemRequest : IRequest<SwitchSignInSystemResponse>;

public record SwitchSignInSystemResponse;

public class SwitchSignInSystemRequestHandler : IRequestHandler<SwitchSignInSystemRequest, SwitchSignInSystemResponse>
{
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public SwitchSignInSystemRequestHandler(
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<SwitchSignInSystemResponse> Handle(SwitchSignInSystemRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.AccountAdministrator);

        // The switch is decided on global settings only, whether or not multitenancy is enabled.
        IGlobalAppSettingsSnapshot settingsSnapshot = _appSettings.GetSnapshotForGlobalScope();
        string authenticationType = _effectiveAuthenticationTypeReader.Value;

        // Already using the new system, or a switch is already pending.
        if (authenticationType == "MultiMethod"
            || settingsSnapshot.IsSignInSystemSwitchPending())
        {
            throw new ArgumentValidationException("This server already uses the new sign-in system.");
        }

        // Only authentication types with a legacy mapping can move; a type for which GetMethodType
        // returns null is rejected before any updater is opened.
        if (LegacyMethodTypes.GetMethodType(authenticationType) == null)
        {
            throw new ArgumentValidationException($"Authentication type '{authenticationType}' cannot be moved to the new sign-in system.");
        }

        // Unlike setting a default, the pending switch is always written to the global scope.
        IGlobalAppSettingsUpdater updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The handler only records the request as pending, tagged with the current
            // authentication type.
            updater.SetPendingSignInSystemSwitch(authenticationType);
            // Any earlier switch failure is deleted in the same commit, so a stale failure is not
            // reported alongside the new pending switch.
            updater.DeleteSignInSystemSwitchFailure();
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

            return new SwitchSignInSystemResponse();
        }
        finally
        {
            updater?.Dispose();
        }
    }
}

[UiRequest(UiRequestAccess.Administration)]
public record SyncSignInMethodRequest(string MethodType) : IRequest<Unit>;

public class SyncSignInMethodRequestHandler : IRequestHandler<SyncSignInMethodRequest, Unit>
{
    /// <summary>
    /// Despite its name, this field holds the reader service, not a type string.
    /// </summary>
    private readonly IEffectiveAuthenticationTypeReader _authenticationType;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _appSettings;
    private readonly AuthMethodRegistry _authMethodRegistry;
    private readonly DirectoryProfileSyncScheduler _syncScheduler;

    public SyncSignInMethodRequestHandler(
        IEffectiveAuthenticationTypeReader authenticationType,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings appSettings,
        AuthMethodRegistry authMethodRegistry,
        DirectoryProfileSyncScheduler syncScheduler)
    {
        _authenticationType = authenticationType;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettings = appSettings;
        _authMethodRegistry = authMethodRegistry;
        _syncScheduler = syncScheduler;
    }

    public async Task<Unit> Handle(SyncSignInMethodRequest request, CancellationToken cancellationToken)
    {
        // The multi-method check runs before the permission check, and this handler needs only the
        // ViewUsers permission, not AccountAdministrator.
        _authenticationType.AssertMultiMethod("SyncSignInMethodRequest");
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewUsers);

        // The method must be among the syncable types in the global snapshot; a method that is
        // offered for sign-in but not syncable is rejected here.
        if (!_authMethodRegistry.GetSyncableMethodTypes(_appSettings.GetSnapshotForGlobalScope()).Contains(request.MethodType))
        {
            throw new ArgumentValidationException("Select a configured directory sign-in method.");
        }

        // The sync is awaited, so the request completes only when the scheduler's SyncNowAsync
        // returns.
        await _syncScheduler.SyncNowAsync(request.MethodType, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }
}

[UiRequest(UiRequestAccess.Administration)]
public record TestEntraConnectionRequest(string TenantId, string ClientId, string ClientSecret) : IRequest<TestEntraConnectionResponse>;

/// <summary>
/// Error is null when the test succeeds; Text is filled from the translated error texts in both
/// cases.
/// </summary>
public record TestEntraConnectionResponse(string? Error, string Text);

public class TestEntraConnectionRequestHandler : IRequestHandler<TestEntraConnectionRequest, TestEntraConnectionResponse>
{
    private readonly EntraAuthMethodProvider _entraAuthMethodProvider;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly ILogger<TestEntraConnectionRequestHandler> _logger;
    private readonly Oblatix.CyveTor.Shared.TranslationServices.TranslationCache _translationCache;

    public TestEntraConnectionRequestHandler(
        EntraAuthMethodProvider entraAuthMethodProvider,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        ILogger<TestEntraConnectionRequestHandler> logger,
        Oblatix.CyveTor.Shared.TranslationServices.TranslationCache translationCache)
    {
        _entraAuthMethodProvider = entraAuthMethodProvider;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _logger = logger;
        _translationCache = translationCache;
    }

    public async Task<TestEntraConnectionResponse> Handle(TestEntraConnectionRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.AccountAdministrator);

        // Validate returns the tenant id that goes into the test configuration, while the client
        // id is trimmed here and the secret is passed unchanged.
        var tenantId = EntraConfigurationValidator.Validate(request.TenantId, request.ClientId, request.ClientSecret);

        // The configuration is built only for this test and is not written to settings.
        var result = await _entraAuthMethodProvider.TestConnectionAsync(
            new EntraConfiguration(tenantId, request.ClientId.Trim(), request.ClientSecret, null),
            cancellationToken).ConfigureAwait(false);

        // Only a failed test is logged, and only its error code and error text, not the submitted
        // secret.
        if (result.Error is not null)
        {
            _logger.LogWarning("Entra connection test failed ({Error}): {ErrorText}", result.Error, result.ErrorText);
        }

        // Error texts are loaded from the translation cache on each call, and the response carries
        // the raw error code next to its translated text.
        DirectoryErrorTexts errorTexts = await DirectoryErrorTexts.LoadAsync(_translationCache, cancellationToken).ConfigureAwait(false);
        return new TestEntraConnectionResponse(result.Error, errorTexts.EntraConnectionTestText(result.Error, result.ErrorText));
    }
}
