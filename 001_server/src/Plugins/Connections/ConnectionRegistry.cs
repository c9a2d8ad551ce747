/*
 * Keeps plugin connection objects keyed by plugin id and answers the connection-settings queries
 * by asking every registered object that implements the matching provider interface. Each query
 * first builds a ConnectionContext from a settings snapshot, the translation mapper and the cloud
 * flag. The two listing queries also load timelines, while the configuration and onboarding
 * queries pass null timelines.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

public class ConnectionRegistry
{
    private readonly GlobalAppSettings _appSettings;
    private readonly TranslationCache _translationCache;
    /// <summary>
    /// Only a query that needs timelines reads Value, so building the registry does not create the
    /// timeline service.
    /// </summary>
    private readonly Lazy<ITimelineService> _timelineService;
    private readonly ServerRuntimeContext _runtimeContext;

    /// <summary>
    /// Entries are held as object so a plugin can register anything; each query picks only entries
    /// implementing the interface it needs and skips the rest, and one entry may serve several
    /// queries.
    /// </summary>
    private readonly Dictionary<string, object> _getListItems = new();

    public ConnectionRegistry(GlobalAppSettings appSettings, TranslationCache translationCache, Lazy<ITimelineService> timelineService, ServerRuntimeContext runtimeContext)
    {
        _appSettings = appSettings;
        _translationCache = translationCache;
        _timelineService = timelineService;
        _runtimeContext = runtimeContext;
    }

    public void Register(string pluginId, object connection)
    {
        // Dictionary.Add throws ArgumentException if this plugin id is already registered, so a
        // plugin must be unregistered before registering again.
        _getListItems.Add(pluginId, connection);
    }

    public void Unregister(string pluginId)
    {
        // Removing an id that was never registered does nothing.
        _getListItems.Remove(pluginId);
    }

    public async Task<Connection[]> GetMyConnections()
    {
        var translation = await _translationCache.GetTranslationAsync(true).ConfigureAwait(false);
        var timelines = await _timelineService.Value.GetTimelinesAsync();
        var context = new ConnectionContext(_appSettings.GetSnapshot(), translation.Mapper, timelines, _runtimeContext.IsCloud);
        // Each provider may contribute zero or more connections, flattened in dictionary
        // enumeration order.
        return _getListItems.Values
            .OfType<IConnectionProvider>()
            .SelectMany(x => x.GetConnections(context))
            .ToArray();
    }

    public async Task<ConnectionType[]> GetConnectionTypes()
    {
        var translation = await _translationCache.GetTranslationAsync(true).ConfigureAwait(false);
        var timelines = await _timelineService.Value.GetTimelinesAsync();
        var context = new ConnectionContext(_appSettings.GetSnapshot(), translation.Mapper, timelines, _runtimeContext.IsCloud);
        return
        [
            .._getListItems.Values
                .OfType<IConnectionProvider>()
                .SelectMany(x => x.GetConnectionTypes(context))
        ];
    }

    public async Task<Connection[]> GetConnectionsConfiguration()
    {
        var translation = await _translationCache.GetTranslationAsync(true).ConfigureAwait(false);
        // Timelines are not loaded here, so configuration providers get a null timeline list in
        // the context.
        var context = new ConnectionContext(_appSettings.GetSnapshot(), translation.Mapper, null, _runtimeContext.IsCloud);
        // A provider that returns null is dropped, so the array can be shorter than the provider
        // count.
        return _getListItems.Values
            .OfType<IConnectionConfigurationProvider>()
            .Select(x=> x.GetConnectionConfiguration(context))
            .WhereNotNull()
            .ToArray();
    }

    public async Task<OnboardingConnection[]> GetConnectionsForOnboarding()
    {
        var translation = await _translationCache.GetTranslationAsync(true).ConfigureAwait(false);
        var context = new ConnectionContext(_appSettings.GetSnapshot(), translation.Mapper, null, _runtimeContext.IsCloud);
        // Each provider gives at most one help entry, and null leaves that provider out.
        return _getListItems.Values
            .OfType<IConnectionProvider>()
            .Select(x => x.GetHelpConnection(context))
            .WhereNotNull()
            .ToArray();
    }
}
