namespace Oblatix.CyveTor.Server.Ai.Tagging.History;

/// <summary>
/// A distinct combination of confirmed tags and how often it recurs across the
/// history: the shape of a single day, with the days themselves collapsed to counts.
/// </summary>
/// <param name="Count">How many days share this exact combination.</param>
/// <param name="TotalDuration">Their combined duration.</param>
/// <param name="Tags">The confirmed tags, in the order they first occur.</param>
public record FoldedTags(int Count, TimeSpan TotalDuration, IReadOnlyList<string> Tags);
