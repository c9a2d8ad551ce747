namespace Oblatix.CyveTor.Server.Resources;

/// <summary>
/// A folder of groups as a legacy (v2) timeline holds it.
/// </summary>
public record FolderResource(string? DisplayName, string? Color, string? DisplayKey);
