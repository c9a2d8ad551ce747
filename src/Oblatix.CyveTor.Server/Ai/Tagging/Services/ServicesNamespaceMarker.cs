namespace Oblatix.CyveTor.Server.Ai.Tagging.Services;

/// <summary>Marks the namespace Oblatix.CyveTor.Server.Ai.Tagging.Services, which first-commit files import without using any of its types.</summary>
internal static class ServicesNamespaceMarker
{
}
