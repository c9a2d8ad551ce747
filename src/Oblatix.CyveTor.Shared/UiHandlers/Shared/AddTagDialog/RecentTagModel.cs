using Oblatix.CyveTor.Shared.Tagging.AvailableTagsReading;
using Oblatix.CyveTor.Shared.Tags;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.AddTagDialog;

/// <summary>
/// A recently used tag combination as the add tag dialog shows it.
/// </summary>
public record RecentTagModel(string[] Tags, string DisplayKey, string? Notes, int UseCount)
{
    public static RecentTagModel Create(RecentTag tag) => new(tag.Tags, tag.Tags.GetDisplayKey(), tag.Notes, tag.UseCount);
}
