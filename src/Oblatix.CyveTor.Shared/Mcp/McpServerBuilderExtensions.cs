/*
 * Scans the assemblies for tool classes, registers them, and adds two request filters that read
 * the global settings snapshot from each request's services. The list filter removes disabled
 * tools from the answer, and the call filter rejects calls to them. A disabled tool is therefore
 * hidden both from listing and from calls.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Mcp;

public static class McpServerBuilderExtensions
{
    /// <summary>
    /// Adds the <c>[McpServerToolType]</c> classes of the assemblies. Tools marked <see cref="McpToolEnabledByAttribute"/>
    /// are listed and called only while their setting is on.
    /// </summary>
    public static IMcpServerBuilder WithToolsFrom(this IMcpServerBuilder builder, McpToolAssemblies assemblies)
    {
        // Distinct keeps an assembly that is given twice from registering its tools twice.
        var toolTypes = assemblies.Assemblies
            .Distinct()
            .SelectMany(assembly => assembly.GetTypes())
            .Where(type => type.GetCustomAttribute<McpServerToolTypeAttribute>() != null)
            .ToArray();

        return builder
            .WithTools((IEnumerable<Type>)toolTypes)
            .WithRequestFilters(filters => filters
                .AddListToolsFilter(next => async (context, cancellationToken) =>
                {
                    // The full list is built first, and the disabled names are then removed from
                    // it.
                    var result = await next(context, cancellationToken).ConfigureAwait(false);
                    var settings = GetSettings(context.Services);
                    var disabled = (context.Server.ServerOptions.ToolCollection ?? [])
                        .Where(tool => !IsEnabled(tool, settings))
                        .Select(tool => tool.ProtocolTool.Name)
                        .ToHashSet(StringComparer.Ordinal);
                    result.Tools = result.Tools.Where(tool => !disabled.Contains(tool.Name)).ToList();
                    return result;
                })
                .AddCallToolFilter(next => (context, cancellationToken) =>
                {
                    if (context.MatchedPrimitive is McpServerTool tool && !IsEnabled(tool, GetSettings(context.Services)))
                    {
                        // This is the same message as for a name that matches no tool, so a
                        // disabled tool looks absent.
                        throw new McpException($"Unknown tool: '{context.Params?.Name}'");
                    }

                    return next(context, cancellationToken);
                }));
    }

    private static IGlobalAppSettingsSnapshot GetSettings(IServiceProvider? services) =>
        (services ?? throw new InvalidOperationException("The MCP request has no services.")).GetRequiredService<IGlobalAppSettingsSnapshot>();

    /// <summary>
    /// All over an empty set is true, so a tool without the attribute is always enabled. With
    /// several attributes, every setting must be on.
    /// </summary>
    private static bool IsEnabled(McpServerTool tool, IGlobalAppSettingsSnapshot settings) =>
        tool.Metadata.OfType<McpToolEnabledByAttribute>().All(attribute => settings.Get<bool>(attribute.SettingKey));
}
