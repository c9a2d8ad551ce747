using System.Reflection;

namespace Oblatix.CyveTor.Shared.Mcp;

/// <summary>
/// The assemblies whose <c>[McpServerToolType]</c> classes an MCP endpoint advertises.
/// </summary>
public record McpToolAssemblies(IReadOnlyList<Assembly> Assemblies);
