namespace Oblatix.CyveTor.Shared.Reflection;

/// <summary>Marks the namespace Oblatix.CyveTor.Shared.Reflection, which first-commit files import without using any of its types.</summary>
internal static class ReflectionNamespaceMarker
{
}
