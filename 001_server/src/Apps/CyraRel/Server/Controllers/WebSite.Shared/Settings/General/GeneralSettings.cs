/*
 * Builds the general settings model that the web UI loads for the signed-in user, and saves two
 * small UI preferences. The controller's Get asks GeneralSettingsControllerService for the model.
 * The service works out per-user facts from timelines, activity summaries, authentication, feature
 * flags and the runtime environment. It passes them to the GeneralSettings constructor, which
 * reads every other value from one GlobalAppSettings snapshot. Get hashes the model's JSON into an
 * ETag so that a client holding the same tag gets a 304. The two POST actions each open a settings
 * updater, set one value and commit it.
 */
using System;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.TimeZones;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.UserSettings.Extensions.Theme;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Screenshots.Settings;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Shared.Ai.Tagging;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Security;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.UiHandlers.Shared;
using Oblatix.CyveTor.Shared.Timelines;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.FeatureManagement;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Extensions;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using System.Linq;
using Autofac;
using Oblatix.CyveTor.Shared.Ai.Tagging.AnalysisLoopState;
using System.Threading;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Settings.General
{
    /// <summary>
    /// Values are fixed at construction from one settings snapshot plus the caller's arguments.
    /// Properties with setters can still be reassigned afterwards.
    /// </summary>
    public class GeneralSettings
    {
        public DayStartShift ShiftDayStart { get; }
        public DayOfWeek FirstDayOfWeek { get; }
        public bool HourFormat24 { get; }
        public string DecimalSeparator { get; }
        public string DateFormat { get; }
        public bool UseDecimalHourFormat { get; }
        public bool ExpectedUserWorkHoursEnabled { get; }
        public double ExpectedUserWorkHours { get; }
        public bool RequiredPresenceEnabled { get; }
        public TimeSpan RequiredPresenceFrom { get; }
        public TimeSpan RequiredPresenceTo { get; }
        /// <summary>
        /// These are the presence bounds as second counts with the day-start shift applied. Start
        /// and end go through separate conversions, and both the TimeSpan and the seconds forms are
        /// exposed.
        /// </summary>
        public int RequiredPresenceFromInSeconds { get; }
        public int RequiredPresenceToInSeconds { get; }
        public GeneralScreenshotsSettings Screenshots { get; }
        public bool IsOwnTrackerConnected { get; }
        public bool IsOwnTagsTimeline { get; }
        public bool IsAnyDataToShow { get; }
        public bool MultitenancyEnabled { get; }
        public bool IsCloud { get; }
        public bool IsAiConfigured { get; }
        public bool WindowsSignInAvailable { get; }

        public string AuthenticationType { get; }
        public string ChangeEmailUrl { get; }
        public string ChangePasswordUrl { get; }
        public string UserDisplayName { get; }
        public string SignedInUsername { get; }
        public string SignedInAuthMethodType { get; }
        public int UserId { get; }
        public bool IsLicense { get; }


        public string Language { get; set; }
        public string CsvDelimiter { get; set; }
        public string ExportDateFormat { get; set; }
        /// <summary>
        /// Null means the system theme is followed. True means forced dark, and false means any
        /// other explicit theme.
        /// </summary>
        public bool? DarkTheme { get; set; }
        public bool NoDataModalClosed { get; set; }
        public DayViewSettings DayViewSettings { get; set; }
        public bool IsLeaveApprovalRequired { get; set; }
        public string TimeZone { get; set; }
        public bool AnnualLeaveAllowanceEnabled { get; set; }
        public string[] Features { get; set; }
        public bool AiTaggingEnabled { get; set; }
        public bool IsLeftMenuCollapsed { get; set; }

        public GeneralSettings(
            GlobalAppSettings globalAppSettings,
            string authenticationType, bool isOwnTrackerConnected, bool isOwnTagsTimeline, bool isAnyDataToShow, ServerUser user,
            string signedInUsername, string signedInAuthMethodType, string[] features,
            IMultitenancySettings multitenancySettings, bool isCloud, bool isAiConfigured,
            bool windowsSignInAvailable)
        {
            // All reads below use this single snapshot, so the model reflects one consistent set
            // of settings values rather than values read at different moments.
            var globalAppSettingsSnapshot = globalAppSettings.GetSnapshot();

            var workTimeRequiredPresence = globalAppSettingsSnapshot.GetWorkTimeRequiredPresence();
            var workTimeExpectedWorkHours = globalAppSettingsSnapshot.GetWorkTimeExpectedWorkHours();
            var dayStartShift = globalAppSettingsSnapshot.GetDayStartShift();

            ShiftDayStart = dayStartShift;
            FirstDayOfWeek = globalAppSettingsSnapshot.GetGeneralFirstDayOfWeek();
            // True only for Value24; any other hour format gives false.
            HourFormat24 = globalAppSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.Value24;
            DecimalSeparator = globalAppSettingsSnapshot.GetDisplayDecimalSeparator();
            DateFormat = globalAppSettingsSnapshot.GetDisplayDateFormat();
            // True only when statistics durations are set to DecimalHour; every other format gives
            // false.
            UseDecimalHourFormat = globalAppSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() ==
                                   TimeSpanFormat.DecimalHour;

            ExpectedUserWorkHoursEnabled = workTimeExpectedWorkHours.Enabled;
            ExpectedUserWorkHours = workTimeExpectedWorkHours.Hours;

            RequiredPresenceEnabled = workTimeRequiredPresence.Enabled;

            RequiredPresenceFrom = workTimeRequiredPresence.StartTimeOfDay.ToTimeSpan();
            RequiredPresenceTo = workTimeRequiredPresence.EndTimeOfDay.ToTimeSpan();

            // The same shift is used here as for ShiftDayStart, so the second counts agree with
            // the shift the model exposes.
            RequiredPresenceFromInSeconds =
                RequiredPresenceFrom.StartTimeSpanToSecondsWithDayStartShift(dayStartShift);
            RequiredPresenceToInSeconds = RequiredPresenceTo.EndTimeSpanToSecondsWithDayStartShift(dayStartShift);

            IsOwnTrackerConnected = isOwnTrackerConnected;
            IsOwnTagsTimeline = isOwnTagsTimeline;
            IsAnyDataToShow = isAnyDataToShow;
            // Whether the no-data modal was dismissed comes from global settings. Whether there is
            // any data at all comes from the caller.
            NoDataModalClosed = globalAppSettingsSnapshot.GetNoDataModalClosed();

            MultitenancyEnabled = multitenancySettings.Enabled;
            IsCloud = isCloud;
            IsAiConfigured = isAiConfigured;
            WindowsSignInAvailable = windowsSignInAvailable;

            Screenshots = new GeneralScreenshotsSettings(
                globalAppSettingsSnapshot.GetScreenshotsSettings().Enabled);


            AuthenticationType = authenticationType;

            UserDisplayName = user.DisplayName;
            SignedInUsername = signedInUsername;
            SignedInAuthMethodType = signedInAuthMethodType;
            UserId = user.UserId;
            // True only if the client settings deserialize and Licensing.License is non-null. A
            // null at any step of the ?. chain gives false.
            IsLicense = globalAppSettingsSnapshot.GetClientSettings().DeserializeGlobal()?.Licensing?.License != null;
            Language = globalAppSettingsSnapshot.GetDisplayLanguage();
            CsvDelimiter = globalAppSettingsSnapshot.GetExportCsvDelimiter();
            // The export format is exposed as the string form of the stored value.
            ExportDateFormat = globalAppSettingsSnapshot.GetExportDateTimeFormat().ToString();
            // SystemSetting maps to null; otherwise the result is true only for ForcedDark.
            // SaveTheme writes only ForcedDark or ForcedLight, and those come back here as true or
            // false.
            DarkTheme = globalAppSettingsSnapshot.GetDisplayTheme() != Themes.SystemSetting
                ? (globalAppSettingsSnapshot.GetDisplayTheme() == Themes.ForcedDark)
                : (bool?)null;

            // When no day view settings are stored, a default is supplied: highlight selection
            // with a one-minute snap. The client then gets a value instead of null.
            if (globalAppSettingsSnapshot.GetDayViewSettings() != null)
            {
                DayViewSettings = globalAppSettingsSnapshot.GetDayViewSettings();
            }
            else
            {
                DayViewSettings = new DayViewSettings()
                {
                    TimelineSelectionType = TimelineSelectionType.Highlight,
                    TimeSnapInMinutes = 1
                };
            }

            IsLeaveApprovalRequired = globalAppSettingsSnapshot.GetLeaveApprovalRequired();
            TimeZone = globalAppSettingsSnapshot.GetGeneralTimeZoneId();
            AnnualLeaveAllowanceEnabled = globalAppSettingsSnapshot.GetAnnualLeaveAllowanceEnabled();
            // The caller supplies only the names of features that are currently enabled.
            Features = features;
            AiTaggingEnabled = globalAppSettingsSnapshot.GetAiTaggingSettings().Enabled;
            IsLeftMenuCollapsed = globalAppSettingsSnapshot.GetIsLeftMenuCollapsed();
        }
    }


    [Route("ui-api/generalSettings")]
    public class GeneralSettingsController : Controller
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserAccessor _userAccessor;
        private readonly GeneralSettingsControllerService _generalSettingsControllerService;

        public GeneralSettingsController(GlobalAppSettings globalAppSettings, IUserAccessor userAccessor, GeneralSettingsControllerService generalSettingsControllerService)
        {
            _globalAppSettings = globalAppSettings;
            _userAccessor = userAccessor;
            _generalSettingsControllerService = generalSettingsControllerService;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public async Task<IActionResult> Get(CancellationToken cancellationToken)
        {
            // The model is rebuilt for the current user on every request, even when the answer is
            // a 304. The ETag saves only the response body, not the work.
            var model = await _generalSettingsControllerService.CreateGeneralSettingsAsync(_userAccessor.User, cancellationToken);
            // The tag is a Base64 hash of the model's JSON wrapped in double quotes, as entity-tag
            // syntax requires. Any change in the serialized model changes the input to the hash.
            var json = "\"" + model.ToJson().GetHashAsBase64String() + "\"";

            // The header is appended before the comparison, so both the 200 and the 304 responses
            // carry it.
            Response.Headers.Append(HeaderNames.ETag, json);

            // This is a plain comparison against If-None-Match. A missing header, a weak W/ tag or
            // a list of several tags does not match, and each of these yields a full 200 with the
            // model.
            return json != Request.Headers[HeaderNames.IfNoneMatch]
                ? new ObjectResult(model)
                : new StatusCodeResult(StatusCodes.Status304NotModified);
        }

        [Authorize]
        [HttpPost]
        [Route("saveTheme")]
        public async Task SaveTheme(bool darkTheme)
        {
            // CancellationToken.None is used for both acquiring and committing, so the request's
            // cancellation cannot interrupt the save. The updater is disposed when the method
            // ends, after the commit.
            using var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);

            // Saving always forces a theme, and this action offers no way back to SystemSetting.
            // After any save, DarkTheme in the model is non-null.
            updater.SetDisplayTheme(darkTheme ? Themes.ForcedDark : Themes.ForcedLight);
            await updater.CommitAsync(CancellationToken.None);
        }

        [Authorize]
        [HttpPost]
        [Route("saveLeftMenuCollapsed")]
        public async Task SaveLeftMenuCollapsed(bool isLeftMenuCollapsed)
        {
            using var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);

            // Only this one value is changed; it takes effect once CommitAsync below completes.
            updater.SetIsLeftMenuCollapsed(isLeftMenuCollapsed);

            await updater.CommitAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Gathers the per-request facts that GeneralSettings cannot read from global settings itself,
    /// then constructs the model.
    /// </summary>
    public class GeneralSettingsControllerService
    {
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly GlobalAppSettings _appSettings;
        private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
        private readonly TranslationCache _translationCache;
        private readonly IFeatureManager _featureManager;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly RuntimeContext _runtimeContext;
        private readonly ITimelineReader _timelineReader;
        private readonly Oblatix.CyveTor.Shared.Ai.AiChatClientFactory _aiChatClientFactory;
        private readonly IUserAccessor _userAccessor;
        private readonly WindowsSignInAvailability _windowsSignInAvailability;

        public GeneralSettingsControllerService(IMultitenancySettings multitenancySettings,
            GlobalAppSettings appSettings,
            IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
            TranslationCache translationCache,
            IFeatureManager featureManager,
            IActivityReportDatabase activityReportDatabase,
            RuntimeContext runtimeContext,
            ITimelineReader timelineReader,
            Oblatix.CyveTor.Shared.Ai.AiChatClientFactory aiChatClientFactory,
            IUserAccessor userAccessor,
            WindowsSignInAvailability windowsSignInAvailability)
        {
            _multitenancySettings = multitenancySettings;
            _appSettings = appSettings;
            _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
            _translationCache = translationCache;
            _featureManager = featureManager;
            _activityReportDatabase = activityReportDatabase;
            _runtimeContext = runtimeContext;
            _timelineReader = timelineReader;
            _aiChatClientFactory = aiChatClientFactory;
            _userAccessor = userAccessor;
            _windowsSignInAvailability = windowsSignInAvailability;
        }

        public async Task<GeneralSettings> CreateGeneralSettingsAsync(ServerUser user, CancellationToken cancellationToken)
        {
            // Loads timelines for all users, not just this one, because the tracker count below
            // also counts other users' timelines.
            var userTimelines = await _timelineReader.GetTimelinesAsync(GetTimelinesQuery.AllUsers(), cancellationToken).ToArrayAsync(cancellationToken);

            var globalAppSettingsSnapshot = _appSettings.GetSnapshot();

            var serverEnvironmentId = globalAppSettingsSnapshot.GetEnvironmentEnvironmentId();

            // A timeline is the user's own tracker when the user owns it and its environment
            // differs from the server's; the same owner in the server's environment marks the own
            // tags timeline. Example: the server's environment is A and user 5 owns timelines in A
            // and B. Both flags are then true for user 5.
            bool isOwnTrackerConnected = userTimelines.Any(t => t.EnvironmentId != serverEnvironmentId && t.OwnerId == user.UserId);
            bool isOwnTagsTimeline = userTimelines.Any(t => t.EnvironmentId == serverEnvironmentId && t.OwnerId == user.UserId);

            // More than one timeline of any owner also counts as another tracker. Example: a
            // single timeline gives false unless it is the user's own timeline from a foreign
            // environment.
            bool isOtherTracker = isOwnTrackerConnected || userTimelines.Length > 1;
            // The || short-circuits, so the activity summary query runs only when no other tracker
            // was found. It then checks whether any summary exists for the loaded publish keys;
            // with no timelines, an empty key array is passed.
            bool isAnyDataToShow = isOtherTracker || await _activityReportDatabase
                .GetTimelineActivitySummaries(userTimelines.Select(t => t.PublishKey).ToArray(), cancellationToken).AnyAsync(cancellationToken).ConfigureAwait(false);

            var effectiveAuthenticationType = _effectiveAuthenticationTypeReader.Value;

            var signedInUsername = _userAccessor.GetSignedInUsername();
            // Null when no sign-in method is recorded for the current user.
            var signedInAuthMethodType = _userAccessor.SignedInAuthMethod?.MethodType;

            return new GeneralSettings(_appSettings, effectiveAuthenticationType, isOwnTrackerConnected, isOwnTagsTimeline,
                isAnyDataToShow,
                user, signedInUsername, signedInAuthMethodType,
                await _featureManager.GetFeatureNamesAsync().Where(async (n, a) => await _featureManager.IsEnabledAsync(n)).ToArrayAsync(cancellationToken).ConfigureAwait(false),
                _multitenancySettings, _runtimeContext.IsCloud, _aiChatClientFactory.IsConfigured(globalAppSettingsSnapshot),
                _windowsSignInAvailability.IsAvailable());
        }



        /// <summary>
        /// Union yields the first sequence before the second, so the system-default entry, built
        /// from the current translation, always comes first. System time zones follow, and
        /// duplicates are dropped using the view model's equality.
        /// </summary>
        public async Task<TimeZoneViewModel[]> GetTimeZones(CancellationToken cancellationToken)
        {
            var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            return new[] { TimeZoneViewModel.SystemDefault(translation) }.Union(SystemTimeZones.Get().Select(t => new TimeZoneViewModel(t.IanaId, t.DisplayName))).ToArray();
        }
    }
}
