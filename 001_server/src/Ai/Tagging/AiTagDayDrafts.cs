using System;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace Oblatix.CyveTor.Server.Ai.Tagging;

/// <summary>
/// Payload for the draft-tag day editor: the draft activities for a day.
/// </summary>
/// <param name="Date">The day the drafts belong to.</param>
/// <param name="Drafts">The draft activities of the day.</param>
public record AiTagDayDrafts(DateOnly Date, ActivityReportActivity[] Drafts);
