using System.Text.Json;
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.ServerTagging;

/// <summary>
/// Keeps a user's auto tag settings, one JSON object (the auto tags, in the order they apply, under <c>autoTags</c>;
/// the global settings beside them), as the property <c>autoTagSettings</c> of the user's auto tag timeline, which the
/// trackers read and write with the timeline's other properties. Saving where the user has no auto tag timeline
/// creates the server's.
/// </summary>
public class AutoTagSettingsStore(
    AutoTagTimelineReader autoTagTimelineReader,
    IAutoTagTimelineWriter autoTagTimelineWriter,
    TimelineLockService timelineLockService,
    ITimelineService timelineService,
    IUserAccessor userAccessor,
    GlobalAppSettings appSettings)
{
    public const string PropertyName = "autoTagSettings";
    private const string AutoTagsField = "autoTags";
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The settings of the user (null: the current user); null where the user has no auto tag timeline.
    /// </summary>
    public async Task<JsonObject?> ReadAsync(int? userId, CancellationToken cancellationToken)
    {
        var timeline = await autoTagTimelineReader.GetAutoTagTimelineAsync(userId, TimelineAccessType.View, cancellationToken).ConfigureAwait(false);
        return timeline == null ? null : Parse(timeline.Properties.FirstOrDefault(p => p.Name == PropertyName)?.Value ?? "{}");
    }

    public async Task SaveAsync(int? userId, JsonObject settings, CancellationToken cancellationToken)
    {
        var timeline = await autoTagTimelineReader.GetAutoTagTimelineAsync(userId, TimelineAccessType.Modify, cancellationToken).ConfigureAwait(false)
                       ?? await autoTagTimelineWriter.CreateServerAutoTagTimelineAsync(userId ?? userAccessor.User.UserId,
                           appSettings.GetSnapshot().GetCurrentSystemEnvironment(), [], cancellationToken).ConfigureAwait(false);
        using var timelineLock = await timelineLockService.LockAndGetTimelineForUpdateAsync(timeline.TimelineKey, LockTimeout, cancellationToken)
            .ConfigureAwait(false);
        await timelineService.SetPropertyUpdatesAsync(timelineLock.Timeline,
            TimelinePropertyUpdates.Empty.Set(PropertyName, settings.ToJsonString(), null, false), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads settings JSON: an object whose auto tags each have a name of valid tags.
    /// </summary>
    public static JsonObject Parse(string json)
    {
        var settings = JsonNode.Parse(json) as JsonObject ?? throw new ArgumentException("Auto tag settings must be a JSON object.");
        foreach (var autoTag in GetAutoTags(settings))
        {
            AssertValid(autoTag);
        }

        return settings;
    }

    public static AutoTagModel[] GetAutoTags(JsonObject settings) => settings[AutoTagsField]?.Deserialize<AutoTagModel[]>(JsonOptions) ?? [];

    public static void SetAutoTags(JsonObject settings, IEnumerable<AutoTagModel> autoTags) =>
        settings[AutoTagsField] = JsonSerializer.SerializeToNode(autoTags.ToArray(), JsonOptions);

    public static void AssertValid(AutoTagModel autoTag)
    {
        var tags = TagCombination.Split(autoTag.Name ?? string.Empty);
        if (tags.Length == 0)
        {
            throw new ArgumentException("An auto tag must have a name: its tags, separated by ', '.");
        }

        foreach (var tag in tags)
        {
            TagCombination.AssertValidTag(tag);
        }
    }

    /// <summary>
    /// Where no auto tag has the name any longer, makes the auto tags that apply to it apply to the new name instead
    /// (or drop it, where there is none); gives notes on the auto tags changed.
    /// </summary>
    public static string[] RenameAppliedAutoTag(List<AutoTagModel> autoTags, string oldName, string? newName)
    {
        var notes = new List<string>();
        if (autoTags.Any(a => string.Equals(a.Name, oldName, StringComparison.OrdinalIgnoreCase)))
        {
            return [];
        }

        for (var i = 0; i < autoTags.Count; i++)
        {
            if (autoTags[i].ApplyToTheseAutoTags is { } names && names.Contains(oldName, StringComparer.OrdinalIgnoreCase))
            {
                autoTags[i] = autoTags[i] with
                {
                    ApplyToTheseAutoTags = names.Select(n => string.Equals(n, oldName, StringComparison.OrdinalIgnoreCase) ? newName : n).OfType<string>()
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                };
                notes.Add(newName == null
                    ? $"Auto tag '{autoTags[i].Name}' no longer applies to '{oldName}'."
                    : $"Auto tag '{autoTags[i].Name}' now applies to '{newName}' instead of '{oldName}'.");
            }
        }

        return notes.ToArray();
    }
}
