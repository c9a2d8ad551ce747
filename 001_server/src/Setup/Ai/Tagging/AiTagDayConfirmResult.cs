using System;

namespace Oblatix.CyveTor.Server.Ai.Tagging;

/// <summary>
/// Outcome of "Confirm day tags": promotes pending draft tags for the given
/// day to confirmed status.
/// </summary>
/// <param name="Date">The day whose drafts were confirmed.</param>
/// <param name="Confirmed">Drafts promoted to confirmed status.</param>
/// <param name="LeftAsDraft">Drafts left as drafts (not promoted).</param>
/// <param name="Error">An error message when the confirm call fails; otherwise null.</param>
public record AiTagDayConfirmResult(
    DateOnly Date,
    int Confirmed,
    int LeftAsDraft,
    string? Error = null);
