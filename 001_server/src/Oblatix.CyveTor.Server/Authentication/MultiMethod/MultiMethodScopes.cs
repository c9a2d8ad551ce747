namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// OAuth 2.0 scopes the app's own issuer grants.
/// </summary>
public static class MultiMethodScopes
{
    /// <summary>
    /// Full API access.
    /// </summary>
    public const string Api = "cyvetor.api";

    /// <summary>
    /// The scope MCP clients request.
    /// </summary>
    public const string McpTools = "mcp:tools";
}
