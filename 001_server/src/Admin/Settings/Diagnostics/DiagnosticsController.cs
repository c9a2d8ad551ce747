/*
 * Serves the administration diagnostics endpoints under one route prefix. They download the logs
 * folder as a zip package, report per-report and per-timeline progress, reset report data, and
 * inspect or delete stored screenshots. Every action first checks the token for the Administration
 * operation, and the log download also requires the IsNotCloud policy. The actual work is handed
 * to injected services; the controller itself builds device and user name lookups, sorts timeline
 * progress and packs files into an in-memory archive. Deletions run with CancellationToken.None,
 * so an aborted request does not stop them partway.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Diagnostics;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.Diagnostics;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Diagnostics
{
    [Route("ui-api/diagnostics")]
    public class DiagnosticsController : Controller
    {
        /// <summary>
        /// The environment of the running server, read from _globalAppSettings on each call, is
        /// what _deviceNameHelper receives as its second argument in both name-resolving actions.
        /// </summary>
        private readonly ReportingDiagnostics _reportingDiagnostics;
        private readonly ReportUpdateController _reportUpdateController;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly ServerDiagnosticsReportGenerator _diagnosticsReportGenerator;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly IUserDatabase _userDatabase;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly DeviceNameHelper _deviceNameHelper;
        private readonly GlobalAppSettings _globalAppSettings;

        public DiagnosticsController(ReportingDiagnostics reportingDiagnostics, ReportUpdateController reportUpdateController, IGlobalAppSettingsSnapshot appSettingsSnapshot, 
            IAuthorizationTokenAccessor authorizationTokenAccessor, ServerDiagnosticsReportGenerator diagnosticsReportGenerator, ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            IUserDatabase userDatabase, TimelineEnvironmentDatabase timelineEnvironmentDatabase, DeviceNameHelper deviceNameHelper, GlobalAppSettings globalAppSettings)
        {
            _reportingDiagnostics = reportingDiagnostics;
            _reportUpdateController = reportUpdateController;
            _appSettingsSnapshot = appSettingsSnapshot;
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _diagnosticsReportGenerator = diagnosticsReportGenerator;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _userDatabase = userDatabase;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _deviceNameHelper = deviceNameHelper;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Both attributes apply together: the caller must be authenticated and must satisfy the
        /// IsNotCloud policy, and the token check below adds the Administration requirement on top.
        /// </summary>
        [Authorize(Policy = "IsNotCloud")]
        [Authorize]
        [HttpGet("getLogs")]
        public async Task<object> GetLogs(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Administration);

            var folderName = _appSettingsSnapshot.LogsDir();

            var report = await _diagnosticsReportGenerator.CreateReportAsync(cancellationToken);

            // The report is logged before the folder is scanned, so if the application log writes
            // into that folder the new entry is included in the archive.
            ApplicationLog.WriteInfo(new ServerDiagnosticsReportLogEntry(report));

            // The stream is not disposed here because it becomes the response body once the
            // package has been closed.
            var stream = new MemoryStream();

            using (var package = Package.Open(stream, FileMode.CreateNew))
            {
                // AllDirectories includes files in subfolders, and each file becomes its own part
                // in the package.
                var allFiles = Directory.GetFiles(folderName, "*", SearchOption.AllDirectories);

                foreach (var currentFile in allFiles)
                {
                    // Files whose names contain characters invalid for file names are skipped
                    // instead of being turned into part URIs.
                    if (Path.GetFileName(currentFile).IndexOfAny(Path.GetInvalidFileNameChars()) > -1)
                        continue;

                    // The part name is the path relative to the logs folder: with folder C:\Logs
                    // and file C:\Logs\app.log, the directory text becomes empty and the name is
                    // /app.log.
                    var uriFileName = Path.GetDirectoryName(currentFile).Replace(folderName, string.Empty) +
                                      '/' + Path.GetFileName(currentFile);
                    var partUri = PackUriHelper.CreatePartUri(new Uri(uriFileName, UriKind.Relative));
                    var pkgPart = package.CreatePart(partUri, "text/plain");

                    // FileShare.ReadWrite allows opening log files that another writer still holds
                    // open, so logs that are currently being written are copied too.
                    using (var fileStream = new FileStream(currentFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        fileStream.CopyTo(pkgPart.GetStream());
                    }
                }
            }

            // Closing the package at the end of the using block writes the archive into the
            // stream, so the position must then go back to zero or nothing would be read out.
            stream.Seek(0, SeekOrigin.Begin);

            // These headers make the client treat the body as a download named Logs.zip.
            Response.ContentType = "application/x-zip-compressed";
            Response.Headers.Append("Content-Disposition", "attachment; filename=Logs.zip");

            return stream;
        }

        [Authorize]
        [HttpGet("getReportProgress")]
        public async Task<ReportProgressViewModel> GetReportProgress(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Administration);

            // The server's own environment id is passed to GetDeviceName alongside each timeline's
            // environment id, with the timeline's stored device name as a lazily called fallback.
            var deviceInfo = _globalAppSettings.GetSnapshot().GetEnvironment();

            // Single requires GetReportProgressAsync to return exactly one report, and an empty or
            // longer sequence throws. Timelines with errors sort first, because descending on a
            // bool puts true first. Unfinished ones (below 100 percent) come next, then the order
            // goes by owner name and id, device name and environment, schema, and finally by
            // highest progress. A null Timelines list stays null.
            return (await _reportingDiagnostics.GetReportProgressAsync(cancellationToken).ConfigureAwait(false))
                .Select(r => new ReportProgressViewModel(r.ReportName, r.ProgressPercentage, r.UpToDate, r.Exception,
                    r.Timelines?
                        .Select(t => new TimelineProgressViewModel(t.Timeline.TimelineKey, t.Timeline.TimelinePublishKey, t.Timeline.Owner.UserId, t.Timeline.Owner.DisplayName,
                            _deviceNameHelper.GetDeviceName(t.Timeline.EnvironmentId, deviceInfo.EnvironmentId, () => t.Timeline.DeviceName), t.Timeline.EnvironmentId, t.Timeline.SchemaName, t.ProgressPercentage, t.Exception))
                        .OrderByDescending(t => t.HasError)
                        .ThenByDescending(t => t.ProgressPercentage < 100)
                        .ThenBy(t => $"{t.Owner}-{t.OwnerId}")
                        .ThenBy(t => t.DeviceName + "-" + t.EnvironmentId)
                        .ThenBy(t => t.SchemaName)
                        .ThenByDescending(t => t.ProgressPercentage)
                        .ToArray()))
                .Single();
        }

        /// <summary>
        /// A null reportName is passed straight to DeleteAllReportsAsync, and the request token is
        /// not used, so the deletion continues even if the client disconnects.
        /// </summary>
        [Authorize]
        [HttpPost("resetStatistics")]
        public async Task ResetStatistics(string? reportName)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Administration); 
            await _reportUpdateController.DeleteAllReportsAsync(reportName, CancellationToken.None);
        }

        [Authorize]
        [HttpPost("resetTimeline")]
        public async Task ResetTimeline(string? reportName, string timelinePublishKey)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Administration);
            // The report name and publish key are passed through as received, and as with the
            // other deletions the call is not tied to request cancellation.
            await _reportUpdateController.DeleteReportAsync(reportName, timelinePublishKey, CancellationToken.None);
        }

        [Authorize]
        [HttpGet("getScreenshotsDiagnostics")]
        public async Task<ScreenshotsDiagnosticsViewModel[]> GetScreenshotsDiagnostics(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Administration);

            var users = await _userDatabase.GetAllUsersAsync(cancellationToken);
            var environments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken);
            // ToDictionary throws if two environments share an EnvironmentId, and the user
            // dictionary below does the same for duplicate user ids.
            var timelineEnvironments = environments.ToDictionary(te => te.Environment.EnvironmentId);
            var deviceInfo = _globalAppSettings.GetSnapshot().GetEnvironment();

            // The resolver's fallback looks up the environment's DeviceSystemName and gives null
            // for unknown ids, and any null name from GetDeviceName becomes an empty string.
            return await _screenshotsDiagnosticsService.GetScreenshotsDiagnosticsAsync(null,
                environmentId => _deviceNameHelper.GetDeviceName(environmentId, deviceInfo.EnvironmentId, () => timelineEnvironments.GetValueOrDefault(environmentId)?.Environment.DeviceSystemName) ?? "",
                users.ToDictionary(u => u.UserId), cancellationToken);
        }

        [Authorize]
        [HttpPost("deleteScreenshots")]
        public async Task DeleteScreenshots()
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Administration);
            await _screenshotsDiagnosticsService.DeleteScreenshotsAsync(CancellationToken.None);
        }

        [Authorize]
        [HttpPost("deleteScreenshotFolder")]
        public async Task DeleteScreenshotFolder(string userId, string environmentId, string storageId)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Administration);
            // The three identifiers are handed to the service unchanged to select the single
            // folder to remove.
            await _screenshotsDiagnosticsService.DeleteScreenshotFolderAsync(userId, environmentId, storageId, CancellationToken.None);
        }
    }
}
