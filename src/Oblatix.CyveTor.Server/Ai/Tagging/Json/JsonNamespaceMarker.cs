namespace Oblatix.CyveTor.Server.Ai.Tagging.Json;

/// <summary>Marks the namespace Oblatix.CyveTor.Server.Ai.Tagging.Json, which first-commit files import without using any of its types.</summary>
internal static class JsonNamespaceMarker
{
}
