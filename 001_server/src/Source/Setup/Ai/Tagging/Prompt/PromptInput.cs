using System;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>One cleaned item (SPEC 4.2.2) — a file / tab / site, reduced to its leaf name, with doc-prefix noise
/// removed, summed across the block so the model sees it once</summary>
public record CleanedItem(
    string Name,
    string? DocumentName,
    int DurationSeconds);

/// <summary>An app/document-group (apptogroup / weborapptogroup) with its cleaned items</summary>
public record CleanedGroup(
    string Name,
    string? DocumentGroup,
    string? Category,
    IReadOnlyList<CleanedItem> Items,
    /// <summary>When below the per-line cap the lowest items were behind a "+N more" line — N; null when none were</summary>
    int? MoreItemCount,
    /// <summary>The seconds that "+N more" carried — pooled into the cross-check's activity signal; null when none</summary>
    int? MoreItemsDurationSeconds);

/// <summary>One activity block (SPEC 4.2.2), already enriched — repo from the workplace↔git dictionary, branch from
/// the block's git plugin, virtual_desktop mapped to the tag-worthy part — with groups cleaned</summary>
public record EnrichedBlock(
    DateTime Start,
    DateTime End,
    int DurationSeconds,
    string? Workplace,
    string? VirtualDesktop,
    string? GitRepo,
    string? GitBranch,
    string Productivity,
    IReadOnlyList<CleanedGroup> Groups);
