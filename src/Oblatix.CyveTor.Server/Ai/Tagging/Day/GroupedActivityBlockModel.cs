namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

/// <summary>
/// A block of a day's activity as the tagger reads it: its times and what ran in it, by application and document
/// group.
/// </summary>
public record GroupedActivityBlockModel(DateTime Start, DateTime End, int DurationSeconds, IReadOnlyList<GroupedActivityBlockGroupModel> Groups);
