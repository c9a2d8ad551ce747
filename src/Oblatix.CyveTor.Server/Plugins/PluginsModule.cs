using Autofac;
using Autofac.Core;
using Autofac.Core.Registration;
using Autofac.Core.Resolving.Pipeline;
using Oblatix.CyveTor.Server.Plugins.Connections;

namespace Oblatix.CyveTor.Server.Plugins;

/// <summary>
/// Hosts the plugins built into the server (namespaces <c>CyveTor.Server.Plugins.{Plugin}</c>): each plugin's classes
/// get the <see cref="ConnectionUrls"/> of their plugin, whose id is the plugin's name in lower case
/// (<c>ui-api/zoom/…</c>).
/// </summary>
public class PluginsModule : Module
{
    private const string PluginNamespace = "CyveTor.Server.Plugins.";

    public static string? GetPluginId(Type type) =>
        type.Namespace?.StartsWith(PluginNamespace, StringComparison.Ordinal) == true
            ? type.Namespace[PluginNamespace.Length..].Split('.')[0].ToLowerInvariant()
            : null;

    protected override void AttachToComponentRegistration(IComponentRegistryBuilder componentRegistry, IComponentRegistration registration)
    {
        if (GetPluginId(registration.Activator.LimitType) is not { } pluginId)
        {
            return;
        }

        var urls = new TypedParameter(typeof(ConnectionUrls), new ConnectionUrls(pluginId));
        registration.PipelineBuilding += (_, pipeline) => pipeline.Use(PipelinePhase.ParameterSelection, (context, next) =>
        {
            context.ChangeParameters(context.Parameters.Append(urls));
            next(context);
        });
    }
}
