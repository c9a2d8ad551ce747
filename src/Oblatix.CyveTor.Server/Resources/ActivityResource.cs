namespace Oblatix.CyveTor.Server.Resources;

/// <summary>
/// An activity as a legacy (v2) timeline holds it: its time, its group or group list, and its text data (XML).
/// </summary>
public record ActivityResource(string? DisplayName, DateTime StartTime, DateTime EndTime, string? TextData, string? GroupId,
    string? GroupListId, bool? IsActive);
