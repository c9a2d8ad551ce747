/*
 * Builds the per-user, per-environment tree of timelines shown on timeline pages, and prunes it.
 * GetUserEnvironmentsAsync does the core work. It reads every timeline the current user may see
 * and keeps those the analytics service reports for the requested team or users, provided their
 * environment is known. It adds productivity and categories pseudo timelines, then groups by owner
 * and environment, orders the result and applies visibility settings. CheckForNewTimelines and
 * GetPersonalTimelineResultAsync call it for a single user, and
 * FilterOutArchivedUsersWithNoDataAsync takes its output and drops archived users' timelines whose
 * recorded activity does not cover a given day.
 */
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Screenshots;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines.ViewProperties;

namespace Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines;

public class TimelinesViewHelper
{
    private readonly AnalyticsService _analyticsService;
    private readonly GlobalAppSettings _appSettings;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly ITimelineService _timelineService;
    private readonly ITimelineReader _timelineReader;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly IUserAccessor _userAccessor;
    private readonly ITimelineViewPropertiesReader _timelineViewPropertiesReader;
    private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;
    private readonly IEnvironmentScreenshotsHelper _environmentScreenshotsHelper;
    /// <summary>
    /// Assigned once by Init during construction and read by the naming steps in
    /// GetUserEnvironmentsAsync and GetTimelineDisplayName.
    /// </summary>
    private Translation _translation = null!;

    /// <summary>
    /// Keys are timeline type names; values are the keys under which environmentSettingsById holds
    /// the visibility of that type's timelines in the server environment.
    /// </summary>
    private readonly Dictionary<string, string> _oldDeviceEditorServerEnvironmentIdsByTimelineTypes = new()
    {
        ["CyveTor/Tags"] = "Tags",
        ["CyveTor/AutoTags"] = "AutoTags",
        ["CyveTor/Productivity"] = "Productivity",
        ["CyveTor/Categories"] = "Categories"
    };

    public TimelinesViewHelper(
        ITimelineReader timelineReader,
        AnalyticsService analyticsService,
        GlobalAppSettings appSettings,
        IActivityReportDatabase activityReportDatabase,
        ITimelineService timelineService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        IUserDatabase userDatabase,
        IUserAccessor userAccessor,
        TranslationCache translationCache,
        ITimelineViewPropertiesReader timelineViewPropertiesReader,
        ProductivityAssignmentsReader productivityAssignmentsReader,
        IEnvironmentScreenshotsHelper environmentScreenshotsHelper)
    {
        _analyticsService = analyticsService;
        _appSettings = appSettings;
        _activityReportDatabase = activityReportDatabase;
        _timelineService = timelineService;
        _timelineReader = timelineReader;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _userDatabase = userDatabase;
        _userAccessor = userAccessor;
        _timelineViewPropertiesReader = timelineViewPropertiesReader;
        _productivityAssignmentsReader = productivityAssignmentsReader;
        _environmentScreenshotsHelper = environmentScreenshotsHelper;

        // Blocks until the translation is loaded, so _translation is set before any public method
        // can reach a naming step.
        Init(translationCache).Wait();
    }

    private async Task Init(TranslationCache cache)
    {
        var translation = await cache.GetTranslationAsync().ConfigureAwait(false);
        _translation = translation;
    }

    /// <summary>
    /// Intersects the readable timelines with the keys the analytics service returns for the team
    /// and user ids. A timeline must also have its EnvironmentId in the environment dictionary, so
    /// timelines on unknown environments drop out here.
    /// </summary>
    private async Task<Timeline[]> GetTimelinesAsync(
        Timeline[] websiteTimelines,
        int? teamId,
        string[]? userIds,
        Dictionary<string, TimelineEnvironment> environmentByEnvironmentId,
        CancellationToken cancellationToken)
    {
        var timelineKeys = (await _analyticsService.GetTimelinesAsync(null, teamId, userIds, cancellationToken).ConfigureAwait(false))
            .Select(t => t.TimelineKey).ToHashSet();

        return websiteTimelines
            .Where(t => timelineKeys.Contains(t.TimelineKey)
                        && environmentByEnvironmentId.ContainsKey(t.EnvironmentId))
            .ToArray();
    }

    /// <summary>
    /// Returns true once any visible environment of the user holds a timeline key not in
    /// existingTimelineKeys. For example, existing ["a"] with visible timelines "a" and "b" gives
    /// true. Hidden items are already excluded because includeHidden is passed as false.
    /// </summary>
    public async Task<bool> CheckForNewTimelines(string[] existingTimelineKeys, int userId, bool asAnotherUser, CancellationToken cancellationToken)
    {
        var users = await GetUserEnvironmentsAsync(
            default,
            null,
            [userId.ToString()],
            true,
            asAnotherUser,
            false,
            cancellationToken).ConfigureAwait(false);

        return users
            .SelectMany(u => u.Environments
                .Where(e => e.IsVisible)
                .SelectMany(e => e.Timelines.Select(t => t.TimelineKey)
                    .WhereNotNull()))
            .Any(tk => !existingTimelineKeys.Contains(tk));
    }

    public async Task<PersonalTimelinesResult> GetPersonalTimelineResultAsync(string userId, bool asAnotherUser, bool includeHidden, DayStartShift dayStartShift, CancellationToken cancellationToken)
    {
        var users = await GetUserEnvironmentsAsync(
            default,
            null,
            [userId],
            true,
            asAnotherUser,
            includeHidden,
            cancellationToken).ConfigureAwait(false);

        // The flag is true when any returned environment is the server environment; hidden ones
        // count only if includeHidden let them through.
        return new PersonalTimelinesResult(users, dayStartShift, users.SelectMany(u => u.Environments).Any(e => e.EnvironmentType == "Server"));
    }

    public async Task<TimelineUserModel[]> GetUserEnvironmentsAsync(
        string[]? timelineSchemas,
        int? teamId,
        string[] userIds,
        bool userDefinedOrder,
        bool asAnotherUser,
        bool includeHidden,
        CancellationToken cancellationToken)
    {
        var snapshot = _appSettings.GetSnapshot();

        // Keeps every timeline owned by the current user, plus timelines of any owner that are not
        // marked private.
        var websiteTimelines = await _timelineReader
            .GetTimelinesAsync(GetTimelinesQuery.AllUsers(), cancellationToken)
            .Where(t => t.OwnerId == _userAccessor.User.UserId || !t.IsTimelinePrivate())
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

        var timelineEnvironments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // ToDictionary throws on duplicate user ids. Every timeline owner must appear here,
        // because the final grouping indexes this dictionary directly by owner id.
        var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(u => u.UserId);

        // Environment ids must be unique, or ToDictionary throws.
        var environmentByEnvironmentId = timelineEnvironments.ToDictionary(x => x.Environment.EnvironmentId);

        // ReSharper disable once RedundantSuppressNullableWarningExpression
        var timelines = await GetTimelinesAsync(websiteTimelines, teamId, userIds, environmentByEnvironmentId, cancellationToken).ConfigureAwait(false);

        // Settings are read only for a user-defined order. When asAnotherUser is set, userIds must
        // hold exactly one id that parses as an integer, because Single throws otherwise. Without
        // settings every environment counts as visible and OrderKey receives null settings.
        var environmentSettingsById = userDefinedOrder
            ? DeviceOrderReader.GetSettingsById(snapshot, asAnotherUser ? userIds?.Single().AsInt32() : null, asAnotherUser!)
            : null;

        var environmentIdsWithScreenshots = await _environmentScreenshotsHelper.EnvironmentIdsWithScreenshots(cancellationToken).ConfigureAwait(false);
        // Timelines whose EnvironmentId equals this id are typed "Server"; all others are typed
        // "Device".
        var serverEnvironmentId = snapshot.GetEnvironmentEnvironmentId();

        // This is a lazy query, and a null or empty schema list keeps every type. AutoTags
        // timelines count as an external source even without a Source.
        var viewTimelines = timelines
            .Where(t => timelineSchemas.IsNullOrEmpty() || timelineSchemas.Contains(t.Schema.Type.Name))
            .Select(t => new ViewTimeline(t.TimelineKey, t.OwnerId, t.IsTimelinePrivate(), t.Source != null || t.Schema.Type.Name == "CyveTor/AutoTags", t.EnvironmentId == serverEnvironmentId ? "Server" : "Device", new(t.EnvironmentId, t.Schema.Type.Name), t.Name));


        var productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);

        // Pseudo timelines are added only when the schema filter admits the type and the
        // productivity assignments report it as defined.
        var isProductivityDefined = (timelineSchemas.IsNullOrEmpty() || timelineSchemas.Contains("CyveTor/Productivity")) && productivityAssignments.IsProductivityDefined;
        var isCategoriesDefined = (timelineSchemas.IsNullOrEmpty() || timelineSchemas.Contains("CyveTor/Categories")) && productivityAssignments.IsCategoriesDefined;
        if (isProductivityDefined || isCategoriesDefined)
        {
            // One pseudo timeline is created per distinct owner of an Applications or Documents
            // timeline. For example, owners 3, 3 and 7 yield two Productivity entries, keyed by
            // the formatter for 3 and for 7.
            var timelineOwnerIds = timelines
                .Where(t => t.Schema.Type.Name is "CyveTor/Applications" or "CyveTor/Documents")
                .Select(t => t.OwnerId).Distinct().ToArray();

            IEnumerable<ViewTimeline> GetPseudoTimelines(string timelineType)
            {
                foreach (var timelineOwnerId in timelineOwnerIds)
                {
                    // Pseudo timelines sit in the server environment, are never private, count as
                    // an external source and have no name, so GetTimelineDisplayName shows the
                    // translated type.
                    yield return new ViewTimeline(
                        ProductivityAndCategoriesTimelineKeyFormatter.Format(timelineType, timelineOwnerId), timelineOwnerId, false, true, "Server",
                        new(serverEnvironmentId, timelineType), null);
                }
            }

            if (isProductivityDefined)
                viewTimelines = viewTimelines.Concat(GetPseudoTimelines("CyveTor/Productivity"));
            if (isCategoriesDefined)
                viewTimelines = viewTimelines.Concat(GetPseudoTimelines("CyveTor/Categories"));
        }

        // Each timeline gets its view properties and its known environment attached. Timelines are
        // then grouped by owner into users, and within a user by a six-part key into environments.
        // The settings part is looked up by the editor environment id first, falling back to the
        // timeline's environment id. The name part is the device display name when there is no
        // translation key and the timeline has an environment id, and otherwise the translation of
        // the key. Environments are ordered by OrderKey, timelines by their own DisplayOrder and
        // users by DisplayName.
        return viewTimelines
            .Select(t =>
                (ViewTimeline: t,
                    EnvironmentProperties: _timelineViewPropertiesReader.GetEnvironmentViewProperties(t.PropertiesKey),
                    TimelineProperties: _timelineViewPropertiesReader.GetTimelineViewProperties(t.PropertiesKey),
                    Environment: t.PropertiesKey.EnvironmentId == null ? null : environmentByEnvironmentId.GetValueOrDefault(t.PropertiesKey.EnvironmentId)))
            .GroupBy(tx => tx.ViewTimeline.OwnerId)
            .Select(usr =>
                new TimelineUserModel(users[usr.Key].DisplayName,
                    usr
                        .GroupBy(tx =>
                            (tx.Environment,
                                tx.ViewTimeline.EnvironmentType,
                                EnvironmentSettings: environmentSettingsById != null && (tx.ViewTimeline.PropertiesKey.EnvironmentId != null || tx.EnvironmentProperties.EditorProperties?.EditorEnvironmentId != null)
                                    ? environmentSettingsById.GetValueOrDefault((tx.EnvironmentProperties.EditorProperties?.EditorEnvironmentId ?? tx.ViewTimeline.PropertiesKey.EnvironmentId)!)
                                    : null,
                                EnvironmentName: tx.EnvironmentProperties.NameTranslationKey == null && tx.ViewTimeline.PropertiesKey.EnvironmentId != null
                                    ? tx.Environment?.DeviceDisplayName
                                    : _translation.Mapper.MustNotBeNull().GetValueOrDefault(tx.EnvironmentProperties.NameTranslationKey!),
                                tx.EnvironmentProperties.DisplayOrder,
                                tx.EnvironmentProperties.EditorProperties))
                        .OrderBy(env => DeviceOrderReader.OrderKey(env.Key.DisplayOrder, env.Key.EnvironmentSettings, env.Key.EnvironmentName))
                        .Select(env =>
                            new TimelineEnvironmentModel(env.Key.Environment?.Environment.EnvironmentId,
                                EnvironmentEditorPropertiesModel.Create(env.Key.Environment?.Environment.EnvironmentId, env.Key.EditorProperties),
                                env.Key.EnvironmentName.MustNotBeNull(),
                                env.Key.Environment?.Environment.OperatingSystemName, env.Key.EnvironmentType, env.Key.EnvironmentSettings?.Visibility is null or EnvironmentVisibility.Visible,
                                env.Key.Environment?.Environment.EnvironmentId != null && environmentIdsWithScreenshots.Contains(env.Key.Environment.Environment.EnvironmentId),
                                env
                                    .OrderBy(x => x.TimelineProperties.DisplayOrder)
                                    .Select(tim =>
                                    {
                                        var timelineKey = tim.ViewTimeline.TimelineKey;
                                        var timelineType = tim.ViewTimeline.PropertiesKey.TimelineType;
                                        var timelineName = GetTimelineDisplayName(tim.ViewTimeline.TimelineName, tim.ViewTimeline.PropertiesKey.TimelineType);
                                        var isPrivate = tim.ViewTimeline.IsPrivate;
                                        var isExternalSource = tim.ViewTimeline.IsExternalSource;
                                        string? lastVisibleDate = null;

                                        // Server timelines get their visibility per timeline type
                                        // through the map of keys. For example, CyveTor/Tags reads
                                        // the setting stored under "Tags", and any Visibility
                                        // other than Visible hides it. Types absent from the map
                                        // are looked up under an empty key, and when no setting is
                                        // found the visibility is null, so the timeline counts as
                                        // visible. Device timelines get null here and follow only
                                        // their environment's visibility.
                                        var serverEnvironmentVisibility =
                                            env.Key.EnvironmentType == "Server"
                                                ? environmentSettingsById?.GetValueOrDefault(_oldDeviceEditorServerEnvironmentIdsByTimelineTypes.GetValueOrDefault(tim.ViewTimeline.PropertiesKey.TimelineType) ?? "")?.Visibility
                                                : null;

                                        var isVisible = serverEnvironmentVisibility is null or EnvironmentVisibility.Visible;

                                        return new TimelineDetailsModel(timelineKey, timelineType, timelineName,
                                            isPrivate, isExternalSource, lastVisibleDate, isVisible, null, null);
                                    })
                                    .Where(tim => includeHidden || tim.IsVisible)
                                    .ToArray()))
                        .Where(e => includeHidden || (e.IsVisible && e.Timelines.Any(t => t.IsVisible)))
                        .ToArray()))
            .OrderBy(u => u.DisplayName)
            .ToArray();
    }

    /// <summary>
    /// Filters out available user timelines that doesn't really have any data
    /// </summary>
    public async Task<TimelineUserModel[]> FilterOutArchivedUsersWithNoDataAsync(TimelineUserModel[] userViewModels, DateOnly date, CancellationToken cancellationToken = default)
    {
        // Empty input is returned unchanged, without any queries.
        if (!userViewModels.Any())
            return userViewModels;

        var timelineKeys = userViewModels
            .SelectMany(u => u.Environments)
            .SelectMany(e => e.Timelines)
            .Select(t => t.TimelineKey)
            .WhereNotNull()
            .ToHashSet();

        // Collects the keys of archived users' timelines that have no activity on date; the next
        // step removes them from the tree.
        var unavailableArchivedTimelinesList = await GetArchivedTimelinesWithNoDataAsync(timelineKeys, date, cancellationToken).Select(t => t.TimelineKey)
            .ToHashSetAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        return FilterOutArchivedUsersWithNoData(userViewModels, unavailableArchivedTimelinesList);
    }

    private async IAsyncEnumerable<Timeline> GetArchivedTimelinesWithNoDataAsync(IReadOnlySet<string> timelineKeys, DateOnly date, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Each early exit skips the remaining queries when nothing can match: no keys, no archived
        // users, or no archived timelines among the keys.
        if (!timelineKeys.Any())
            yield break;

        var dayStartShift = _appSettings.GetSnapshot().GetDayStartShift();

        var archivedUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        var archivedUserByUserId = archivedUsers
            .Where(u => u.ActiveStatus == UserActiveStatus.Archived)
            .ToDictionary(u => u.UserId);

        if (archivedUserByUserId.Any() is false)
            yield break;

        var allArchivedTimelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        // Keyed by PublishKey because activity summaries refer to timelines by publish key;
        // ToDictionary throws if two timelines share one.
        var archivedUsersTimelineByPublishKey = allArchivedTimelines.Where(t => archivedUserByUserId.ContainsKey(t.OwnerId) && timelineKeys.Contains(t.TimelineKey))
            .ToDictionary(t => t.PublishKey);

        if (archivedUsersTimelineByPublishKey.Any() is false)
            yield break;

        // Keeps a timeline when date is before the day of its first activity or after the day of
        // its last. Subtracting a tick makes an end exactly at a day boundary count for the
        // earlier day. With a zero shift, activity from the 5th 09:00 to the 11th 00:00 covers the
        // 5th through the 10th, so asking for the 11th yields the timeline. A timeline for which
        // no summary is returned is never yielded, so it stays.
        var archivedSummaries = _activityReportDatabase.GetTimelineActivitySummaries(archivedUsersTimelineByPublishKey.Keys.ToArray(), cancellationToken)
            .Where(t => date < t.FirstActivityStartTime.AsStartDateOnly(dayStartShift) || date > t.LastActivityEndTime.AddTicks(-1).AsStartDateOnly(dayStartShift))
            .Select(t => archivedUsersTimelineByPublishKey[t.TimelinePublishKey]);

        await foreach (var summary in archivedSummaries.ConfigureAwait(false))
        {
            yield return summary;
        }
    }

    /// <summary>
    /// An empty set returns the input unchanged. Otherwise timelines with a null key survive, and
    /// environments and users left empty are dropped, including ones that were already empty.
    /// </summary>
    private TimelineUserModel[] FilterOutArchivedUsersWithNoData(TimelineUserModel[] userViewModels, IReadOnlySet<string> archivedTimelineKeysWithNoData)
    {
        if (archivedTimelineKeysWithNoData.Any() is false)
            return userViewModels;

        return userViewModels
            .Select(user => 
                user with
                {
                    Environments = user.Environments
                        .Select(environment => environment with
                        {
                            Timelines = environment.Timelines
                                .Where(t => t.TimelineKey is null || archivedTimelineKeysWithNoData.Contains(t.TimelineKey) is false)
                                .ToArray()
                        })
                        .Where(environment => environment.Timelines.Any())
                        .ToArray()
                })
            .Where(user => user.Environments.Any()) //Filter out users without any timeline
            .ToArray();
    }

    /// <summary>
    /// A null name, or one ChangeLogSchemas.GetDisplayName recognizes, is replaced by the
    /// translation of the type name, or by the raw type name if there is no translation. Any other
    /// name is kept as is.
    /// </summary>
    private string GetTimelineDisplayName(string? timelineName, string timelineTypeName)
    {
        if (timelineName is null || ChangeLogSchemas.GetDisplayName(timelineName) is not null)
        {
            return _translation.Mapper!.GetValueOrDefault(timelineTypeName) ?? timelineTypeName;
        }

        return timelineName;
    }

    /// <summary>
    /// PropertiesKey pairs the environment id with the timeline type and keys both view-property
    /// lookups.
    /// </summary>
    private record ViewTimeline(string TimelineKey, int OwnerId, bool IsPrivate, bool IsExternalSource, string EnvironmentType, TimelineViewPropertiesKey PropertiesKey, string? TimelineName);
}
