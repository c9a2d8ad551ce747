using System.Text.Json;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared;

public static class JsonExtensions
{
    /// <summary>
    /// The value as JSON with the .NET serializer's web defaults (camel-case names).
    /// </summary>
    public static string ToDotNetJson(this object value) => System.Text.Json.JsonSerializer.Serialize(value, value.GetType(), JsonSerializerOptions.Web);

    /// <summary>
    /// The value as JSON with the given Newtonsoft settings, else the server's.
    /// </summary>
    public static string ToJson(this object value, Formatting formatting = Formatting.None, JsonSerializerSettings? settings = null) =>
        JsonConvert.SerializeObject(value, formatting, settings ?? Json.JsonSettings.Default);
}
