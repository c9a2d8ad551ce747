namespace Oblatix.CyveTor.Shared.Configuration;

/// <summary>Marks the namespace Oblatix.CyveTor.Shared.Configuration, which first-commit files import without using any of its types.</summary>
internal static class ConfigurationNamespaceMarker
{
}
