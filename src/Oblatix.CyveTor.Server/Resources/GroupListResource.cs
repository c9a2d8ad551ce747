namespace Oblatix.CyveTor.Server.Resources;

/// <summary>
/// A combination of groups (e.g. the tags of a tag combination) as a legacy (v2) timeline holds it.
/// </summary>
public record GroupListResource(string? Color, string[] GroupIds);
