namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

/// <summary>
/// One day as answered by the tagger: its windows, the tags it assigned, the confirmed
/// tags and the activity blocks.
/// </summary>
public record AiTagDay(
    IReadOnlyList<AiTagWindow> Windows,
    IReadOnlyList<TagInterval> Tags,
    IReadOnlyList<TagInterval> Confirmed,
    IReadOnlyList<GroupedActivityBlockModel> Blocks);
