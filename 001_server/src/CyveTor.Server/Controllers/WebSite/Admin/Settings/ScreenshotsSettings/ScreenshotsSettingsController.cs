/*
 * Serves an authorized admin endpoint for reading and saving the screenshot settings kept in the
 * global application settings. A GET takes a settings snapshot and returns the enabled flag, plus
 * the directory and retention days only outside cloud runtimes. A POST writes through a
 * global-scope updater, whose changes apply only after CommitAsync. On cloud runtimes the POST
 * changes nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Runtime;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Screenshots.Settings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Screenshots
{
    public class ScreenshotsSettingsViewModel
    {
        public bool Enabled { get; set; }
        public string Dir { get; set; }
        /// <summary>
        /// Nullable, so cloud responses leave it null rather than reporting zero days.
        /// </summary>
        public int? KeepDays { get; set; }
    }

    [Route("ui-api/screenshotsSettings")]
    [Authorize]
    public class ScreenshotsSettingsController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly RuntimeContext _runtimeContext;

        public ScreenshotsSettingsController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings, RuntimeContext runtimeContext)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _runtimeContext = runtimeContext;
        }

        [HttpGet]
        [Route("")]
        public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
        {
            IGlobalAppSettingsSnapshot globalAppSettings = _globalAppSettings.GetSnapshot();
            // Reading requires the same write permission as saving.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.AppSettingsWrite);

            ScreenshotsSettings screenshotsSettings = globalAppSettings.GetScreenshotsSettings();
            // Cloud responses expose only the enabled flag, and Dir and KeepDays stay null.
            if (_runtimeContext.IsCloud)
                return new ScreenshotsSettingsViewModel
                {
                    Enabled = screenshotsSettings.Enabled,
                };
            return new ScreenshotsSettingsViewModel
            {
                Enabled = screenshotsSettings.Enabled,
                KeepDays = screenshotsSettings.KeepDays,
                Dir = screenshotsSettings.Dir,
            };
        }

        [HttpPost]
        [Route("")]
        public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.AppSettingsWrite);

            // On cloud the request succeeds silently without storing anything.
            if (!_runtimeContext.IsCloud)
            {
                if (screenshotsEnabled)
                {
                    using IGlobalAppSettingsUpdater globalUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                    // Enabling replaces the whole settings object, and a default path is stored as
                    // null, so with isPathDefault true and path "D:\shots" the stored Dir is null.
                    globalUpdater.SetScreenshotsSettings(new ScreenshotsSettings(
                        true,
                        isPathDefault ? null : path,
                        null,
                        daysLimitValue,
                        true));
                    await globalUpdater.CommitAsync();
                }
                else
                {
                    using IGlobalAppSettingsUpdater globalUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                    // Disabling touches only the enabled flag, leaving any stored directory and
                    // day limit in place for later re-enabling.
                    globalUpdater.SetScreenshotsEnabled(screenshotsEnabled);
                    await globalUpdater.CommitAsync();
                }
            }
        }
    }
}
