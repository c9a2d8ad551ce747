using System.Text.Json;

namespace Oblatix.CyveTor.Shared;

public static class JsonExtensions
{
    /// <summary>
    /// The value as JSON with the .NET serializer's web defaults (camel-case names).
    /// </summary>
    public static string ToDotNetJson(this object value) => JsonSerializer.Serialize(value, value.GetType(), JsonSerializerOptions.Web);
}
