using System.Collections.Immutable;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// JSON read/write helpers for the <c>AuthToken.Properties</c> string, exposed as
/// <c>ImmutableDictionary&lt;string, JsonElement&gt;</c>.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>Reads: null or empty input returns an empty dictionary.</item>
///   <item>Writes: a null or empty dictionary returns <c>null</c>.</item>
/// </list>
/// </remarks>
internal static class AuthPropertiesHelper
{
    public static ImmutableDictionary<string, JsonElement> ReadProperties(string properties)
    {
        if (string.IsNullOrEmpty(properties))
            return ImmutableDictionary<string, JsonElement>.Empty;

        using var document = JsonDocument.Parse(properties);
        var builder = ImmutableDictionary.CreateBuilder<string, JsonElement>();
        // Throws if the root is not a JSON object. If a name appears twice, the last value wins.
        foreach (var element in document.RootElement.EnumerateObject())
        {
            // Clone is required because the document is disposed when this method returns. An
            // uncloned element would point into released memory.
            builder[element.Name] = element.Value.Clone();
        }

        return builder.ToImmutable();
    }

    public static string? WriteProperties(ImmutableDictionary<string, JsonElement>? properties)
    {
        if (properties is null || properties.IsEmpty is true)
            return null;

        using var stream = new MemoryStream();
        // The inner using disposes the writer, which flushes it, before ToArray runs. Reading the
        // stream earlier would miss buffered bytes.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false,
        }))
        {
            writer.WriteStartObject();
            foreach (var kvp in properties)
            {
                writer.WritePropertyName(kvp.Key);
                kvp.Value.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
