namespace Oblatix.CyveTor.Server.Ai.Providers;

/// <summary>Marks the namespace Oblatix.CyveTor.Server.Ai.Providers, which first-commit files import without using any of its types.</summary>
internal static class ProvidersNamespaceMarker
{
}
