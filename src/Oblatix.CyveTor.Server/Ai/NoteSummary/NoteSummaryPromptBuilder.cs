/*
 * Reads the user's combined activity slices for the period with tag summaries only, and collects
 * the trimmed notes of the tag activities whose group name matches the tag combination. A note
 * that repeats across touching slices is joined into one time range. The result is a fixed system
 * prompt plus a user prompt that lists the tag and each note with its times, or null where nothing
 * matched.
 */
using System.Globalization;
using System.Text;
using Oblatix.CyveTor.Server.Ai.Tagging.Day;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Ai.NoteSummary;

/// <summary>
/// Builds the prompt that asks for a summary of the notes a user wrote on the tags of one tag combination in a period.
/// </summary>
public class NoteSummaryPromptBuilder(CombinedActivityReader combinedActivityReader)
{
    /// <summary>
    /// Shared across calls and passed as the summary types of every read.
    /// </summary>
    private static readonly SummaryTypeModel[] TagSummaryTypes = [SummaryTypeModel.Tag];

    /// <summary>
    /// The prompt for the notes of the user's tags with the tag combination between the times; null where they have no notes.
    /// </summary>
    public async Task<NoteSummaryPrompt?> BuildAsync(int userId, DateTime fromTime, DateTime toTime, string tagCombination,
        CancellationToken cancellationToken)
    {
        var notes = new List<(DateTime Start, DateTime End, string Notes)>();
        // No extra fields are requested, since only the slice times, group names and notes are
        // used.
        await foreach (var slice in combinedActivityReader.GetAsync(Array.Empty<FieldToInclude>(), fromTime, toTime, userId: userId,
                           summaryTypes: TagSummaryTypes, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            var start = McpDateTimeFormatter.Parse(slice.StartTime);
            var end = McpDateTimeFormatter.Parse(slice.EndTime);
            // The group name is compared ignoring case, and activities with empty or
            // whitespace-only notes are skipped.
            foreach (var tag in slice.Activities.Where(a => a.IsTag()
                         && string.Equals(a.Group?.Name, tagCombination, StringComparison.OrdinalIgnoreCase)
                         && !string.IsNullOrWhiteSpace(a.Notes)))
            {
                var note = tag.Notes.Trim();
                // A note equal to the last entry whose range ends exactly where this slice starts
                // extends that entry. For example, "review" on 09:00–09:15 and on 09:15–09:30
                // becomes one entry 09:00–09:30. Only the last entry is checked, so a gap,
                // different text, or notes that alternate start a new entry.
                if (notes.Count > 0 && notes[^1].Notes == note && notes[^1].End == start)
                {
                    notes[^1] = notes[^1] with { End = end };
                }
                else
                {
                    notes.Add((start, end, note));
                }
            }
        }

        // Null tells the caller there is nothing to summarize.
        if (notes.Count == 0)
        {
            return null;
        }

        var userPrompt = new StringBuilder()
            .AppendLine(CultureInfo.InvariantCulture, $"Tag: {tagCombination}")
            .AppendLine("Notes:");
        foreach (var (start, end, note) in notes)
        {
            // Each line shows the start with its date and only the time of the end, so an entry
            // that crosses midnight shows just the end's clock time.
            userPrompt.AppendLine(CultureInfo.InvariantCulture, $"- {start:yyyy-MM-dd HH:mm}–{end:HH:mm}: {note}");
        }

        return new NoteSummaryPrompt(
            "You summarize the notes a person wrote on the time they spent on one tag. Write a short summary of the work " +
            "the notes describe, a few sentences or bullet points, in the language of the notes. Merge repeated notes, " +
            "leave out times, and add nothing the notes do not say. Reply with the summary only.",
            userPrompt.ToString());
    }
}
