namespace Privero.DocumentLogger;

/// <summary>Marks the namespace Privero.DocumentLogger, which first-commit files import without using any of its types.</summary>
internal static class DocumentLoggerNamespaceMarker
{
}
