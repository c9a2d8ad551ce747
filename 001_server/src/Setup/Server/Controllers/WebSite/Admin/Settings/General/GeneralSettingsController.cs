/*
 * Serves the admin UI's general settings over HTTP, both reading and writing server-wide values
 * such as the server URL, display and export formats, work time rules, the default role and the
 * password policy. Reads take a snapshot from GlobalAppSettings and map it to view models. Writes
 * first check an operation permission on the caller's token, then open an updater, set values on
 * it, and persist them with CommitAsync; `await using` disposes the updater afterwards. Per-owner
 * custom work times are merged into the snapshot's list by ModifyCustomWorkTimes and
 * SetCustomWorkTime before any updater is opened.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Settings.General;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Abstractions;
using Oblatix.CyveTor.Shared.AppSettings;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General
{
    /// <summary>
    /// Every action below needs an authenticated caller, and most also assert a specific Operation
    /// on the authorization token before doing any work.
    /// </summary>
    [Route("ui-api/generalSettings")]
    public class GeneralSettingsController : Controller
    {
        private readonly IUserDatabase _userDatabase;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserAccessor _userAccessor;
        private readonly LanguagesEnumerator _languagesEnumerator;
        private readonly GeneralSettingsControllerService _generalSettingsControllerService;
        private readonly RuntimeContext _runtimeContext;

        public GeneralSettingsController(IUserDatabase userDatabase,
                IAuthorizationTokenAccessor authorizationTokenAccessor, IMultitenancySettings multitenancySettings,
                GlobalAppSettings globalAppSettings, IUserAccessor userAccessor, LanguagesEnumerator languagesEnumerator,
                GeneralSettingsControllerService generalSettingsControllerService, RuntimeContext runtimeContext)
        {
            _userDatabase = userDatabase;
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _multitenancySettings = multitenancySettings;
            _globalAppSettings = globalAppSettings;
            _userAccessor = userAccessor;
            _languagesEnumerator = languagesEnumerator;
            _generalSettingsControllerService = generalSettingsControllerService;
            _runtimeContext = runtimeContext;
        }

        [Authorize]
        [HttpGet("getSettingsUIData")]
        public ServerSettingsViewModel GetSettingsUIData()
        {
            // The snapshot is a read view; nothing read from it here is written back.
            var settingsSnapshot = _globalAppSettings.GetSnapshot();

            var vm = new ServerSettingsViewModel
                {
                    ServerUrl = settingsSnapshot.GetActualServerUrl(),
                    IsServerUrlEditable = settingsSnapshot.CanUpdateServerUrl(_runtimeContext.IsCloud)
                };

            return vm;
        }

        [Authorize]
        [HttpGet("getLanguages")]
        public LanguageModel[] GetLanguages()
        {
            return _languagesEnumerator.GetAllLanguages();
        }

        [Authorize]
        [HttpGet("getWorkTime")]
        public async Task<WorkTimeSettingsViewModel> GetWorkTime(CancellationToken cancellationToken)
        {
            // The permission check runs before any settings or users are loaded.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktime);

            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            // With multitenancy enabled only the current user is listed; otherwise every user from
            // the database is.
            var users = _multitenancySettings.Enabled
                ? [_userAccessor.User]
                : await _userDatabase.GetAllUsersAsync(cancellationToken);

            var viewModel = new WorkTimeSettingsViewModel
                {
                    Settings = await _generalSettingsControllerService.CreateGeneralSettingsAsync(_userAccessor.User, cancellationToken),
                    Users = users.Select(u => new WorkTimeUser(u)).OrderBy(x => x.DisplayName).ToArray(),
                    ActiveTimeSettings = new WortTimeActiveTimeSettings(settingsSnapshot.GetWorkTimeActiveTime().MustNotBeNull()),
                    CustomWorkTimeSettings = settingsSnapshot.GetWorkTimeCustomWorkTime().Select(s => new WorkTimeCustomWorkTimeSettings(s)).ToArray()
                };

            return viewModel;
        }

        [Authorize]
        [HttpGet("getTimeZones")]
        public async Task<TimeZoneViewModel[]> GetTimeZones(CancellationToken cancellationToken)
        {
            return await _generalSettingsControllerService.GetTimeZones(cancellationToken);
        }

        [Authorize]
        [HttpPost("")]
        public async Task Post(string serverUrl, string language, bool sendErrorReports, int firstDayOfWeek, bool hourFormat24,
                               string dateFormat, string decimalSeparator, bool usersCanRenameTimeline,
                               bool usersCanDeleteTimeline, bool useDecimalHourFormat, string csvDelimiter,
                               string exportDateFormat, string timeZone)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ChangeServerSettings);

            // Multitenancy writes to the current scope, otherwise to the global scope.
            await using var updater = _multitenancySettings.Enabled ? await _globalAppSettings.GetUpdaterAsync() : await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

            // An empty serverUrl keeps the stored URL, as does a deployment where the URL is not
            // updatable.
            if (updater.CanUpdateServerUrl(_runtimeContext.IsCloud) && !string.IsNullOrEmpty(serverUrl))
            {
                updater.SetServerUrl(serverUrl);
                // The device name is derived from the new URL and upper-cased with invariant
                // culture, so it always changes together with the URL.
                updater.SetEnvironmentDeviceName(serverUrl.GetDeviceNameFromUrl().ToUpperInvariant());
            }

            updater.SetDisplayLanguage(language);
            updater.SetDisplayHourFormat(hourFormat24);
            updater.SetDisplayDateFormat(dateFormat);
            // The integer maps to System.DayOfWeek, where 0 is Sunday and 1 is Monday.
            updater.SetGeneralFirstDayOfWeek((DayOfWeek)firstDayOfWeek);
            updater.SetDisplayDecimalSeparator(decimalSeparator);
            updater.SetDisplayStatisticsTimeSpanFormat(useDecimalHourFormat);
            updater.SetExportCsvDelimiter(csvDelimiter);
            // An empty time zone is stored as null rather than as an empty string.
            updater.SetGeneralTimeZoneId(string.IsNullOrEmpty(timeZone) ? null : timeZone);

            // Parsing ignores case, and an unrecognised value leaves the stored export date format
            // untouched instead of failing the request.
            if (Enum.TryParse(exportDateFormat, true, out ExportDateTimeFormat exportDateTimeFormat))
            {
                updater.SetExportDateTimeFormat(exportDateTimeFormat);
            }

            // Nothing set above is persisted until this commit.
            await updater.CommitAsync();
        }

        [Authorize]
        [HttpPost("postWorktime")]
        public async Task PostWorktime(sbyte shiftDayStart, bool requiredPresenceEnabled, string requiredPresenceFrom, string requiredPresenceTo,
                                       string expectedUserWorkHours, bool expectedUserWorkHoursEnabled, int activeTimeSource, int activeTagsType,
                                       string activeTags, string customWorktimeSettingsJson)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktime);

            var settingsSnapshot = _globalAppSettings.GetSnapshot();

            // activeTags holds one tag combination per line; each is turned into its display key,
            // blank results are dropped, and a null input gives an empty array.
            var activeTagsArray = activeTags?.SplitIntoLines()
                                .Select(TagUtil.GetTagCombinationDisplayKeyFromName)
                                .Where(t => !string.IsNullOrWhiteSpace(t))
                                .ToArray() ?? [];

            // A null JSON string yields a null array, which ModifyCustomWorkTimes treats as
            // removing every custom entry.
            var parsedCustomWorkTimeSettings = customWorktimeSettingsJson == null ? null : JsonConvert.DeserializeObject<CustomWorkTimeSettingsDto[]>(customWorktimeSettingsJson);

            // The old values are kept so that switching a feature off preserves its previous times
            // and hours.
            var oldRequiredPresenceSettings = settingsSnapshot.GetWorkTimeRequiredPresence();
            var oldExpectedWorkHoursSettings = settingsSnapshot.GetWorkTimeExpectedWorkHours();
            // Custom entries are merged against the snapshot before the updater opens, so the
            // merge never sees uncommitted changes.
            var updatedCustomWorkTimeSettings = ModifyCustomWorkTimes(parsedCustomWorkTimeSettings, settingsSnapshot);

            await using var updater = _multitenancySettings.Enabled
                ? await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

            // shiftDayStart is an sbyte, so it is limited to -128 to 127 by the parameter type.
            updater.SetDayStartShift(new DayStartShift(shiftDayStart));
            updater.SetWorkTimeRequiredPresence(new RequiredPresenceSettings(
                                                    requiredPresenceEnabled,
                                                    requiredPresenceEnabled ? TimeOnly.Parse(requiredPresenceFrom, CultureInfo.InvariantCulture) : oldRequiredPresenceSettings.StartTimeOfDay,
                                                    requiredPresenceEnabled ? TimeOnly.Parse(requiredPresenceTo, CultureInfo.InvariantCulture) : oldRequiredPresenceSettings.EndTimeOfDay));

            updater.SetWorkTimeExpectedWorkHours(new ExpectedWorkHoursSettings(
                                                     expectedUserWorkHoursEnabled,
                                                     expectedUserWorkHoursEnabled ? double.Parse(expectedUserWorkHours, CultureInfo.InvariantCulture) : oldExpectedWorkHoursSettings.Hours));

            updater.SetWorkTimeActiveTime(new ServerActiveTimeSettings((ActiveTimeSource)activeTimeSource, (ActiveTagsType)activeTagsType,
                                                                       activeTagsArray.Any() ? activeTagsArray.Where(tc => tc.GetAllSingleTagsInSingleCasingFromTagCombination().All(TagUtil.IsValidTag)).ToArray() : null));

            updater.SetWorkTimeCustomWorkTime(updatedCustomWorkTimeSettings);

            await updater.CommitAsync();
        }

        [Authorize]
        [HttpPost("saveCustomWorkTimeSettings")]
        public async Task SaveCustomWorkTimeSettings(string customWorkTimeSettingsJson)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktime);

            var settingsSnapshot = _globalAppSettings.GetSnapshot();

            var parsedCustomWorkTimeSettings = customWorkTimeSettingsJson == null ? null : JsonConvert.DeserializeObject<CustomWorkTimeSettingsDto[]>(customWorkTimeSettingsJson);
            var customWorkTimeSettingsToSave = ModifyCustomWorkTimes(parsedCustomWorkTimeSettings, settingsSnapshot);

            await using var updater = _multitenancySettings.Enabled
                ? await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

            updater.SetWorkTimeCustomWorkTime(customWorkTimeSettingsToSave);

            await updater.CommitAsync();
        }

        [Authorize]
        [HttpPost("saveDefaultRole")]
        public async Task SaveDefaultRole(int roleId)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManagePermissions);

            // An id matching no known ServerRole returns silently, leaving the default role
            // unchanged.
            if (ServerRole.All.All(x => x.ServerRoleId != roleId)) return;

            // The default role is always written to the global scope, even when multitenancy is
            // enabled.
            await using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
            updater.SetPermissionsDefaultServerRoleId(roleId);
            await updater.CommitAsync();
        }

        [Authorize]
        [HttpGet("getPasswordPolicy")]
        public PasswordPolicyViewModel GetPasswordPolicy()
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManagePermissions);

            var snapshot = _globalAppSettings.GetSnapshot();
            return PasswordPolicyViewModel.CreateFromSettings(snapshot);
        }

        [Authorize]
        [HttpPost("savePasswordPolicy")]
        public async Task SavePasswordPolicy(int minPasswordLength, int minPasswordCharacterGroups)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManagePermissions);

            // Accepted lengths are 6 to 99 inclusive and at most 4 character groups; anything else
            // returns without saving and without an error.
            if (minPasswordLength < 6 || minPasswordLength > 99 ||
                minPasswordCharacterGroups > 4)
            {
                return;
            }

            await using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
            updater.SetPasswordPolicyMinLength(minPasswordLength);
            updater.SetPasswordPolicyMinCharacterGroups(minPasswordCharacterGroups);
            await updater.CommitAsync();
        }

        /// <summary>
        /// The method starts from the snapshot's stored list, upserts one entry per DTO, then drops
        /// entries whose owner is absent from the DTOs, returning that same list. For example, with
        /// owners 3 and 5 stored and DTOs for 5 and 7, entry 5 is updated, entry 7 is added, entry
        /// 3 is removed, and the result holds owners 5 and 7.
        /// </summary>
        private List<CustomWorkTimeSettings> ModifyCustomWorkTimes(CustomWorkTimeSettingsDto[] userWorkTimeSettings, IGlobalAppSettingsSnapshot settingsSnapshot)
        {
            var customWorkTimeSettingsToUpdate = settingsSnapshot.GetWorkTimeCustomWorkTime();

            if (userWorkTimeSettings != null && userWorkTimeSettings.Length > 0)
            {
                userWorkTimeSettings.Each(ws => SetCustomWorkTime(ws.OwnerId,
                                                                  ws.RequiredPresenceType,
                                                                  ws.RequiredPresenceFrom.HasValue ? (TimeOnlySeconds)TimeOnly.FromTimeSpan(ws.RequiredPresenceFrom.Value) : null,
                                                                  ws.RequiredPresenceTo.HasValue ? (TimeOnlySeconds)TimeOnly.FromTimeSpan(ws.RequiredPresenceTo.Value) : null,
                                                                  ws.ExpectedUserWorkHours, ws.ExpectedUserWorkHoursType, customWorkTimeSettingsToUpdate));
            }

            // Both a null and an empty DTO array remove every stored entry, because no owner id
            // can match.
            var removeThese = customWorkTimeSettingsToUpdate.Where(x => userWorkTimeSettings == null || !userWorkTimeSettings.Select(ws => ws.OwnerId).Contains(x.OwnerId)).ToArray();
            customWorkTimeSettingsToUpdate.RemoveRange(removeThese);

            return customWorkTimeSettingsToUpdate;
        }

        private void SetCustomWorkTime(int ownerId, CustomWorkTimeSetingsType requiredPresenceType, TimeOnlySeconds? requiredPresenceFrom,
                                       TimeOnlySeconds? requiredPresenceTo, double? expectedUserWorkHours, CustomWorkTimeSetingsType expectedUserWorkHoursType,
                                       List<CustomWorkTimeSettings> customWorkTimeSettings)
        {
            // SingleOrDefault throws if two stored entries share an owner id; when none matches, a
            // new entry is built.
            var customWorkTimeSetting = customWorkTimeSettings.SingleOrDefault(x => x.OwnerId == ownerId) ?? new CustomWorkTimeSettings();

            // Each setting has three states: Inherit clears the override so the global value
            // applies, Custom enables it with the supplied value, and any other type stores it
            // disabled with a null value.
            if (expectedUserWorkHoursType == CustomWorkTimeSetingsType.Inherit)
            {
                customWorkTimeSetting.ExpectedWorkHours = null;
            }
            else
            {
                customWorkTimeSetting.ExpectedWorkHours = new NullableExpectedWorkHoursSettings(
                    expectedUserWorkHoursType == CustomWorkTimeSetingsType.Custom,
                    expectedUserWorkHoursType == CustomWorkTimeSetingsType.Custom ? expectedUserWorkHours : null);
            }

            if (requiredPresenceType == CustomWorkTimeSetingsType.Inherit)
            {
                customWorkTimeSetting.RequiredPresence = null;
            }
            else
            {
                customWorkTimeSetting.RequiredPresence = new NullableRequiredPresenceSettings(
                    requiredPresenceType == CustomWorkTimeSetingsType.Custom,
                    requiredPresenceType == CustomWorkTimeSetingsType.Custom ? requiredPresenceFrom : null,
                    requiredPresenceType == CustomWorkTimeSetingsType.Custom ? requiredPresenceTo : null);
            }

            // A found entry with a positive OwnerId is already in the list and was updated in
            // place; otherwise the entry takes the owner id and is appended.
            if (customWorkTimeSetting.OwnerId > 0) return;
            customWorkTimeSetting.OwnerId = ownerId;
            customWorkTimeSettings.Add(customWorkTimeSetting);
        }

        [Authorize]
        [HttpPost("setNoDataModalClosed")]
        public async Task SetNoDataModalClosed()
        {
            // This flag is written through GetUpdaterAsync whether or not multitenancy is enabled.
            await using var updater = await _globalAppSettings.GetUpdaterAsync();

            updater.SetNoDataModalClosed();

            await updater.CommitAsync();
        }
    }
}
