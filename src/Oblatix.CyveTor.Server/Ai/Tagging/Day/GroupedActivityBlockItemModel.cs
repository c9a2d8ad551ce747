namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

/// <summary>
/// One item of a block's group: the window title and document name, how long it lasted, and its git repository and
/// branch.
/// </summary>
public record GroupedActivityBlockItemModel(string? Name, string? DocumentName, int DurationSeconds, string? GitRepository, string? GitBranch);
