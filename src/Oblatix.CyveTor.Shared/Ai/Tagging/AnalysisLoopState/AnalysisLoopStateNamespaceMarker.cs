namespace Oblatix.CyveTor.Shared.Ai.Tagging.AnalysisLoopState;

/// <summary>Marks the namespace Oblatix.CyveTor.Shared.Ai.Tagging.AnalysisLoopState, which first-commit files import without using any of its types.</summary>
internal static class AnalysisLoopStateNamespaceMarker
{
}
