namespace Oblatix.CyveTor.Shared.Logging.DocumentLogging;

/// <summary>Marks the namespace Oblatix.CyveTor.Shared.Logging.DocumentLogging, which first-commit files import without using any of its types.</summary>
internal static class DocumentLoggingNamespaceMarker
{
}
