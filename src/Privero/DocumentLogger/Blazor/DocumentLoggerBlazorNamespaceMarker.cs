namespace Privero.DocumentLogger.Blazor;

/// <summary>Marks the namespace Privero.DocumentLogger.Blazor, which first-commit files import without using any of its types.</summary>
internal static class DocumentLoggerBlazorNamespaceMarker
{
}
