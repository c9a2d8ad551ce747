namespace Oblatix.CyveTor.Server.Ai.Tagging.FeatureSource;

/// <summary>Marks the namespace Oblatix.CyveTor.Server.Ai.Tagging.FeatureSource, which first-commit files import without using any of its types.</summary>
internal static class FeatureSourceNamespaceMarker
{
}
