namespace Oblatix.CyveTor.Server.Resources;

/// <summary>
/// A group of activities as a legacy (v2) timeline holds it; its text data is XML of further values.
/// </summary>
public record GroupResource(string? DisplayName, string? TextData, string? Color, bool? SkipColor, string? Icon16, string? Icon32,
    string? FolderId, string? DisplayKey);
