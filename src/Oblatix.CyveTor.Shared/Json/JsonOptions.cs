using System.Text.Json;

namespace Oblatix.CyveTor.Shared.Json;

/// <summary>
/// The server's System.Text.Json options: camel-case names, read case-insensitively.
/// </summary>
public static class JsonOptions
{
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web);
}
