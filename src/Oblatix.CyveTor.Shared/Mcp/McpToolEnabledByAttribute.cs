namespace Oblatix.CyveTor.Shared.Mcp;

/// <summary>
/// Offers the tools of the class only while the boolean setting <see cref="SettingKey"/> is true.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class McpToolEnabledByAttribute(string settingKey) : Attribute
{
    public string SettingKey { get; } = settingKey;
}
