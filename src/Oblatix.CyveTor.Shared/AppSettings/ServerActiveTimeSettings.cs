namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// How the server tells active (work) time: its source and, for the tag list, the tags and how they combine.
/// </summary>
public record ServerActiveTimeSettings(ActiveTimeSource Source, ActiveTagsType Type, string[]? Tags = null);
