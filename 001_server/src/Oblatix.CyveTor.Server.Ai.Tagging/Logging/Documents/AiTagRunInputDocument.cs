/*
 * Copies AI tagging prompt data into plain record arrays for a logged run-input document, and
 * rebuilds prompt data from those records. The static Create methods go from prompt data to
 * records, and CreatePromptData goes back the other way. The system and user prompts are not
 * stored in the records, so the caller must pass them back in when rebuilding.
 */
namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging.Documents;

public record AiTagRunInputBlock(string Id, DateTime Start, DateTime End, int Section, string[]? Lines)
{
    public static AiTagRunInputBlock Create(Oblatix.CyveTor.Server.Ai.Tagging.Prompt.AiTagBlockRef block)
    {
        // The block's interval is split into Start and End fields. Lines is copied to a new array,
        // and a null Lines stays null.
        return new AiTagRunInputBlock(block.Id, block.Interval.Start, block.Interval.End, block.Section, block.Lines?.ToArray());
    }

    public Oblatix.CyveTor.Server.Ai.Tagging.Prompt.AiTagBlockRef CreateBlockRef()
    {
        // Rebuilds the Interval from the stored Start and End, so a round trip keeps the block's
        // id, range, section and lines.
        return new Oblatix.CyveTor.Server.Ai.Tagging.Prompt.AiTagBlockRef(Id, new Interval(Start, End), Section, Lines);
    }
}

public record AiTagRunInputPrompt(
    AiTagRunInputBlock[] Blocks,
    AiTagRunInputBlock[]? Gaps,
    AiTagRunInputInterval[] ActiveIntervals,
    AiTagRunInputContinuation[]? Continuations,
    AiTagRunInputTag[] Tags,
    string[]? TagLines,
    AiTagRunInputApprovedTag[] ApprovedTags,
    AiTagRunInputApprovedTag[]? ListEntries,
    string[]? FixedTags,
    bool FreeTextTags,
    string Language)
{
    public static AiTagRunInputPrompt Create(Oblatix.CyveTor.Server.Ai.Tagging.Prompt.AiTagPromptData prompt)
    {
        // Optional collections such as Gaps and Continuations stay null rather than becoming empty
        // arrays. The TagsById dictionary is flattened into id/tag pairs.
        return new AiTagRunInputPrompt(
            prompt.Blocks.Select(AiTagRunInputBlock.Create).ToArray(),
            prompt.Gaps?.Select(AiTagRunInputBlock.Create).ToArray(),
            prompt.ActiveIntervals.Select(AiTagRunInputInterval.Create).ToArray(),
            prompt.Continuations?.Select(AiTagRunInputContinuation.Create).ToArray(),
            prompt.TagsById.Select(t => new AiTagRunInputTag(t.Key, t.Value)).ToArray(),
            prompt.TagLines?.ToArray(),
            prompt.ApprovedTags.ApprovedTags.Select(AiTagRunInputApprovedTag.Create).ToArray(),
            prompt.ListEntries?.Select(AiTagRunInputApprovedTag.Create).ToArray(),
            prompt.FixedTags?.ToArray(),
            prompt.FreeTextTags,
            prompt.Language);
    }

    public Oblatix.CyveTor.Server.Ai.Tagging.Prompt.AiTagPromptData CreatePromptData(string systemPrompt, string userPrompt)
    {
        var blocks = new List<Oblatix.CyveTor.Server.Ai.Tagging.Prompt.AiTagBlockRef>();
        blocks.AddRange(Blocks.Select(b => b.CreateBlockRef()));

        // Ids are compared case-insensitively, so two stored ids that differ only in case make
        // ToDictionary throw.
        var tagsById = Tags.ToDictionary(t => t.Id, t => t.Tag, StringComparer.OrdinalIgnoreCase);

        var activeIntervals = new List<Interval>();
        activeIntervals.AddRange(ActiveIntervals.Select(i => i.CreateInterval()));

        var approvedTags = Oblatix.CyveTor.Shared.Tags.Validation.ApprovedTagsContainer.Build(
            ApprovedTags.Select(t => t.CreateApprovedTag()).ToArray(), false);

        // FixedTags becomes a case-insensitive set, so entries that differ only in case collapse
        // into one.
        return new Oblatix.CyveTor.Server.Ai.Tagging.Prompt.AiTagPromptData(
            systemPrompt,
            userPrompt,
            blocks.AsReadOnly(),
            tagsById,
            activeIntervals.AsReadOnly(),
            approvedTags,
            Gaps?.Select(b => b.CreateBlockRef()).ToArray(),
            Continuations?.Select(c => c.CreateContinuation()).ToArray(),
            TagLines,
            Language,
            ListEntries?.Select(t => t.CreateApprovedTag()).ToArray(),
            FixedTags?.ToHashSet(StringComparer.OrdinalIgnoreCase),
            FreeTextTags);
    }
}
