/*
 * Boots the server process: it picks a console output format, layers settings from built-in
 * defaults, prefixed environment variables and JSON settings files, then goes into setup, Windows
 * service hosting, service management commands or an interactive console host. Program holds
 * process-wide state (an uptime stopwatch, a shared cancellation source and the start time) and
 * hands it to WebHostController. The controller builds the dependency container and web host in
 * Initialize, runs startup services in Start and tears them down in Stop, so Initialize must come
 * before Start. WebHostService wraps the same controller for the Windows service manager and
 * drives Start and Stop from its service callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Server.Hosting;
using Oblatix.CyveTor.Server.Hosting.ServerStarting;
using Oblatix.CyveTor.Server.Runtime;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Setup;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AppSettings.ConfigurationSource;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Logging.LogEntries;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Screenshots;
using Oblatix.CyveTor.Shared.Startup;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.TimeProviders;
using CyraRel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Server.Shell;

namespace CyveTor.Server.Shell
{
    public static class Program
    {
        /// <summary>
        /// Started at type initialization, so its elapsed time is process uptime; WebHostController
        /// reads it through a delegate when stopping the profiler.
        /// </summary>
        private static readonly Stopwatch _appStopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Shared by the Ctrl+C handler and the unloading handler, and passed to
        /// WebHostController.Start, so either signal cancels startup services that are still
        /// starting.
        /// </summary>
        private static readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Captured once and passed to the system information object as the application start time.
        /// </summary>
        private static readonly DateTimeOffset ApplicationStartTime = Clock.System.Now();

        /// <summary>
        /// Returns the exit code from Start, and any exception that escapes is logged and mapped to
        /// -1. With the wait flag, which the elevated relaunch adds, the window stays open until a
        /// key is pressed so its output can be read.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                ServerStartupArguments startupArguments = new ServerStartupArguments(args);
                int result = Start(startupArguments);

                if (startupArguments.Wait)
                {
                    Console.WriteLine();
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadKey(true);
                }

                return result;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return -1;
            }
        }

        /// <summary>
        /// Compared with Win32Exception.ErrorCode in RunAsAdmin; a match is treated as the user
        /// declining the elevation prompt.
        /// </summary>
        private const int Win32ErrorCanceledByUser = -2147467259;

        /// <summary>
        /// Exit codes are 0 for success or a handed-off elevated run, -1 for failed commands and -2
        /// when settings cannot be loaded. Steps run in a fixed order because later ones read state
        /// set by earlier ones: the output writer before any console text, the current directory
        /// before relative paths, and settings before the runtime context and startup services.
        /// </summary>
        private static int Start(ServerStartupArguments a)
        {
            // Set console output format before any console writing
            var consoleOutputFormat = a.ConsoleOutputFormat;

            // Any other value, including null when the option is absent, selects the plain text
            // writer.
            if (consoleOutputFormat == "json")
            {
                ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
            }
            else
            {
                ConsoleWriter.Output = new ConsoleWriterOutput();
            }

            MainAssembly.Current = typeof(Program).Assembly;
            // Makes relative paths resolve against the application directory no matter where the
            // process was launched from.
            Directory.SetCurrentDirectory(Paths.ApplicationDir);
            // On Linux the .NET file watchers switch to polling when this variable is "1"; a value
            // already set in the environment is left untouched.
            if (OperatingSystem.IsLinux() &&
                string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DOTNET_USE_POLLING_FILE_WATCHER")))
            {
                Environment.SetEnvironmentVariable("DOTNET_USE_POLLING_FILE_WATCHER", "1");
            }

            // The host variable takes priority: "iis" in any letter case gives IIS even when the
            // service flag is also present. Otherwise the service flag gives Service, and anything
            // else gives Direct.
            HostEnvironment.Type = Environment.GetEnvironmentVariable("CyraRelHost").EqualsIgnoringCase("iis") ? HostEnvironmentType.IIS : a.Service ? HostEnvironmentType.Service : HostEnvironmentType.Direct;

            List<string> loadedSettingsFiles = new List<string>();

            GlobalAppSettings appSettings;

            try
            {
                // A marker file in the application directory moves the settings directory to a
                // folder under the machine-wide common application data directory, which is
                // created here if it is missing.
                if (IsMsiInstall())
                {
                    Paths.ApplicationSettingsDir =
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "CyveTor",
                            "Server");
                    Directory.CreateDirectory(Paths.ApplicationSettingsDir);
                }

                appSettings = new GlobalAppSettings();

                // Built-in defaults are the first source; the prefixed environment variables and
                // settings files are added after them.
                appSettings.AddReadOnlySource(new MemorySettingsSource(new DynamicSettings(new DefaultServerSettings().GetValues())));

                var runtimeConfiguration = new ConfigurationManager();
                runtimeConfiguration.AddEnvironmentVariables("CYVETOR_");
                appSettings.AddReadOnlySource(new ConfigurationSettingsSource(runtimeConfiguration));

                AddConfigurationFile(appSettings, loadedSettingsFiles, Paths.GetAbsolutePath("CyraRelSettings.json"));
                // DataDir is read after the application-directory settings file and the
                // environment variables are in place, so they can move the data directory before
                // the second settings file is looked up inside it. Creating the folder first gives
                // that path somewhere to exist.
                Directory.CreateDirectory(appSettings.GetSnapshot().DataDir());
                AddConfigurationFile(appSettings, loadedSettingsFiles, Path.Combine(appSettings.GetSnapshot().DataDir(), "CyraRelSettings.json"));

                // Reads the additionalSettings array from the sources loaded so far, so only those
                // sources can list further files.
                LoadAdditionalSettings(loadedSettingsFiles, appSettings);

                string version = null;
                SystemInfo.Current = new DotnetCoreSystemInfo(ApplicationStartTime, a.CommandLineArguments, null, null, "CyraRel", null, version);

                ServerAppSettingsDefaults.SetServerDefaults(appSettings);
            }
            catch (Exception ex)
            {
                // Settings failures are logged before any startup services exist, and the process
                // exits with -2 without hosting anything.
                ApplicationLog.WriteError(ex);
                return -2;
            }

            // Built from the finished settings and shared by both the setup path and the web host.
            var runtimeContext = appSettings.GetSnapshot().CreateServer();

            var appInstanceName = a.Setup ? "CyraRelSetup" : "CyraRel";
            // The instance name depends on the setup flag. The returned provider is disposed when
            // Start returns, on every path.
            using var startupServiceProvider = StartupHandler.OnAppSettingsInitialized(appSettings, a.CommandLineArguments, appInstanceName);
            // The file logger writer is resolved from this startup provider and handed to both
            // setup and the web host controller.
            FileLoggerWriter fileLoggerWriter = ((IServiceProvider)startupServiceProvider).GetRequiredService<FileLoggerWriter>();

            if (a.Setup)
            {
                // Elevation is required only on Windows outside Development, and short-circuiting
                // keeps the Windows-only RunningAsAdmin call off other platforms. Setup maps
                // success to 0 and failure to -1.
                if (IsDevelopment() || !RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || RunningAsAdmin())
                    return SetupHost.Start(a, appSettings, fileLoggerWriter, runtimeContext) ? 0 : -1;
                else
                {
                    Console.WriteLine("CyveTor Server Setup requires elevation (Run as administrator).");
                    return -1;
                }
            }

            // The delegate lets the controller read process uptime from the stopwatch at the
            // moment it stops the profiler.
            var webHostController = new WebHostController(appSettings, fileLoggerWriter, () => _appStopwatch.Elapsed, runtimeContext);

            {
                ManualResetEvent shutdownWaitHandle = null;

                // The service path sits outside the try, so the finally below does not run for it.
                // WindowsServiceHelper.Run hands control to the service machinery, and the method
                // returns 0 once it comes back.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && HostEnvironment.Type == HostEnvironmentType.Service)
                {
                    webHostController.Initialize<ServerStartup>(a, [MainAssembly.Current]);
                    WindowsServiceHelper.Run(webHostController);
                    return 0;
                }

                try
                {
                    // Initialization comes before every command, so the service helper and
                    // container are set up before Stop, Uninstall, Install or Start touch the
                    // service.
                    webHostController.Initialize<ServerStartup>(a, [MainAssembly.Current]);

                    // The four service commands run in this order, so one invocation with several
                    // flags can stop, uninstall, reinstall and start the service in sequence. Each
                    // command needs Windows and administrator rights.
                    if (a.Stop)
                    {
                        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            ConsoleWriter.Error("Stop is supported only on Windows");
                            return -1;
                        }
                        else if (!RunningAsAdmin())
                        {
                            // Without rights the same command line is relaunched elevated, and
                            // returning 0 leaves the work to that child. If the relaunch fails for
                            // another reason, the command is still attempted in this process.
                            if (RunAsAdmin(a))
                            {
                                return 0;
                            }
                        }

                        if (!WindowsServiceHelper.Stop())
                        {
                            return -1;
                        }
                    }

                    if (a.Uninstall)
                    {
                        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            ConsoleWriter.Error("Uninstall is supported only on Windows");
                            return -1;
                        }
                        else if (!RunningAsAdmin())
                        {
                            if (RunAsAdmin(a))
                            {
                                return 0;
                            }
                        }

                        if (!WindowsServiceHelper.Uninstall())
                        {
                            return -1;
                        }
                    }

                    if (a.Install)
                    {
                        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            ConsoleWriter.Error("Install is supported only on Windows");
                            return -1;
                        }
                        else if (!RunningAsAdmin())
                        {
                            if (RunAsAdmin(a))
                            {
                                return 0;
                            }
                        }

                        if (!WindowsServiceHelper.Install())
                        {
                            return -1;
                        }
                    }

                    if (a.Start)
                    {
                        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            ConsoleWriter.Error("Start is supported only on Windows");
                            return -1;
                        }
                        else if (!RunningAsAdmin())
                        {
                            if (RunAsAdmin(a))
                            {
                                return 0;
                            }
                        }
                        if (!WindowsServiceHelper.Start())
                        {
                            return -1;
                        }
                    }

                    // Console hosting can follow the commands in the same run; without this flag
                    // the method returns 0 after them.
                    if (a.ConsoleHost)
                    {
                        var stopWaitHandle = new ManualResetEvent(false);
                        shutdownWaitHandle = new ManualResetEvent(false);

                        // Setting Cancel stops the runtime from ending the process, so the normal
                        // stop sequence below can run. Both the token and the wait handle are
                        // signalled, so starting services abort and the main thread wakes.
                        Console.CancelKeyPress += (@as, c) =>
                        {
                            c.Cancel = true;
                            _cancellationTokenSource.Cancel();
                            stopWaitHandle.SafeSet();
                        };

                        // Runs when the runtime unloads the default context, such as on process
                        // termination. It raises the stop signal if Ctrl+C has not already done
                        // so, then blocks until the finally block sets shutdownWaitHandle, so
                        // unloading cannot finish before Stop and Shutdown complete.
                        System.Runtime.Loader.AssemblyLoadContext.Default.Unloading += cb =>
                        {
                            if (!stopWaitHandle.WaitOne(TimeSpan.Zero))
                            {
                                stopWaitHandle.SafeSet();
                                _cancellationTokenSource.Cancel();
                            }
                            shutdownWaitHandle.WaitOne();
                        };

                        Console.WriteLine("Press Ctrl+C to stop.");

                        string reason;

                        // Start blocks until the startup services finish starting. Only a started
                        // host waits for a stop signal; otherwise Stop runs at once with a reason
                        // that records the failed start.
                        if (webHostController.Start(_cancellationTokenSource.Token))
                        {
                            stopWaitHandle.WaitOne();
                            reason = "Ctrl+C received";
                        }
                        else
                        {
                            reason = "Controller did not start host";
                        }

                        // Stop runs on both paths, so services started before a failure are also
                        // stopped.
                        webHostController.Stop(reason);
                    }

                    return 0;
                }
                finally
                {
                    // Runs on every return and exception once the try is entered. It writes the
                    // application stop entry, then releases any unloading handler waiting on
                    // shutdownWaitHandle; the null check covers runs that never reached console
                    // hosting.
                    webHostController.Shutdown();
                    shutdownWaitHandle?.Set();
                }
            }
        }

        /// <summary>
        /// The existence of this marker file in the application directory is the only thing
        /// checked.
        /// </summary>
        private static bool IsMsiInstall()
        {
            return File.Exists(Path.Combine(Paths.ApplicationDir, ".install"));
        }

        /// <summary>
        /// The path is recorded in loadedSettingsFiles whether or not the file exists, since no
        /// existence check is made here.
        /// </summary>
        private static void AddConfigurationFile(GlobalAppSettings appSettings, List<string> loadedSettingsFiles, string configFile)
        {
            appSettings.AddReadOnlySource(new FileSettingsSource(configFile, true));
            loadedSettingsFiles.Add(configFile);
        }

        /// <summary>
        /// Each listed path is resolved with Paths.GetAbsolutePath, and a missing file is only
        /// logged, so a stale entry never stops startup. The array is read once before the loop, so
        /// files added here cannot add further files themselves.
        /// </summary>
        private static void LoadAdditionalSettings(List<string> loadedSettingsFiles, GlobalAppSettings appSettings)
        {
            var additionalSettings = appSettings.GetSnapshot().GetArray<string>("additionalSettings");

            foreach (var settingsFile in additionalSettings)
            {
                var settingsFileFullPath = Paths.GetAbsolutePath(settingsFile);

                if (File.Exists(settingsFileFullPath))
                {
                    AddConfigurationFile(appSettings, loadedSettingsFiles, settingsFileFullPath);
                    appSettings.AddReadOnlySource(new FileSettingsSource(settingsFileFullPath, true));
                    ApplicationLog.WriteInfo($"Settings file '{settingsFileFullPath}' added.");
                }
                else
                {
                    ApplicationLog.WriteInfo($"Settings file '{settingsFileFullPath}' does not exist.");
                }
            }
        }

        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role. An
        /// unelevated token under UAC reports false even for an administrator account.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static bool RunningAsAdmin()
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Only the exact, case-sensitive value "Development" counts.
        /// </summary>
        private static bool IsDevelopment()
        {
            return Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development";
        }

        /// <summary>
        /// Relaunches the executable next to this assembly through the shell with the runas verb,
        /// which raises the elevation prompt, and adds -wait so the elevated window pauses before
        /// closing. It blocks until that process exits. It returns true when the child ran or the
        /// user declined the prompt, false for other Win32 failures, and lets other exceptions
        /// propagate.
        /// </summary>
        private static bool RunAsAdmin(ServerStartupArguments a)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    Arguments = a.Arguments + " -wait",
                };
                psi.FileName = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)), "CyraRel.exe");
                psi.UseShellExecute = true;
                psi.Verb = "runas";

                var p = Process.Start(psi);
                p.WaitForExit();
                return true; //everything was ok
            }
            catch (System.ComponentModel.Win32Exception winEx)
            {
                ApplicationLog.WriteError(winEx);

                if (winEx.ErrorCode == Win32ErrorCanceledByUser)
                {
                    ConsoleWriter.Error("Canceled by user.");
                    return true;
                }
            }

            return false;
        }
    }
}

namespace Server.Shell
{
    /// <summary>
    /// Owns the dependency container and web host for one run: Initialize builds them once, Start
    /// runs the startup services, and Stop tears everything down.
    /// </summary>
    public class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;

        private readonly FileLoggerWriter _fileLoggerWriter;
        private readonly Func<TimeSpan> _getAppTime;
        private readonly ServerRuntimeContext _runtimeContext;

        /// <summary>
        /// Null until Initialize runs; Initialize throws if it is already set, so the controller
        /// can be initialized only once.
        /// </summary>
        private IServiceProvider _serviceProvider;

        /// <summary>
        /// Set to null after disposal in Stop, so a later Stop only logs the stop message.
        /// </summary>
        private IWebHost _webHost;

        /// <summary>
        /// Assigned only in Start, so Stop skips stopping services when Start never ran.
        /// </summary>
        private StartupServiceController _startupServiceController;

        public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime, ServerRuntimeContext runtimeContext)
        {
            _appSettings = appSettings;
            _fileLoggerWriter = fileLoggerWriter;
            _getAppTime = getAppTime;
            _runtimeContext = runtimeContext;
        }

        /// <summary>
        /// Requires Initialize to have run, because every service comes from its container. Startup
        /// services start synchronously, and a false result returns false before they are marked
        /// started; a true result also requires the web host to report a URL.
        /// </summary>
        public bool Start(CancellationToken cancellationToken)
        {
            _serviceProvider.GetRequiredService<ServerStartingHost>().Start(_fileLoggerWriter);
            _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
            if (!_startupServiceController.StartAllServicesAsync(cancellationToken).GetAwaiter().GetResult())
                return false;
            _serviceProvider.GetRequiredService<StartupServicesStateAccessor>().SetStarted();
            return _webHost.Url != null;
        }

        /// <summary>
        /// ExecuteAndLogError wraps each step, so a failure is logged and the following steps still
        /// run. The final message prints even if one of the steps throws.
        /// </summary>
        public void Stop(string reason)
        {
            try
            {
                using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop)))
                {
                    ExecuteAndLogError(() =>
                    {
                        if (_webHost == null)
                        {
                            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                        }
                        else
                        {
                            _webHost.Stop(reason);
                        }
                    });

                    // Services get one minute to stop, while the wait itself is cancelled after
                    // three minutes; the resulting cancellation exception is caught and logged.
                    // The null-conditional skips the whole call when Start never ran.
                    ExecuteAndLogError(() =>
                    {
                        var cts = new CancellationTokenSource();
                        cts.CancelAfter(TimeSpan.FromMinutes(3));
                        _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cts.Token).Wait(cts.Token);
                    });

                    ExecuteAndLogError(() =>
                    {
                        if (_webHost is IDisposable d)
                        {
                            d.Dispose();
                            _webHost = null;
                        }
                    });
                }

                // Runs after the profiling task is disposed, so the Stop task is closed before the
                // profiler stops; uptime comes from the delegate.
                ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
            }
            finally
            {
                ConsoleWriter.Info($"CyveTor Server {SystemInfo.Current.ApplicationVersionString} stopped.");
            }
        }

        /// <summary>
        /// Logs and swallows any exception, so callers can chain independent teardown steps.
        /// </summary>
        private void ExecuteAndLogError(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Order matters here. Platform helpers and the file server get the settings first,
        /// directories exist before the container is built, and default storage provider names are
        /// set before AutofacConfiguratorFactory configures the container. The finally logs host
        /// details even when building fails, while the exception still propagates.
        /// </summary>
        public void Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies) where TStartup : class
        {
            if (_serviceProvider != null) throw new InvalidOperationException("Already initialized.");

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsServiceHelper.Initialize(_appSettings);
            }

            FileServer.Initialize(_appSettings);

            var appSettings = _appSettings.GetSnapshot();

            EnsureDirectoryExists(appSettings.DataDir());
            EnsureDirectoryExists(appSettings.LogsDir());

            try
            {
                Console.WriteLine($"CyveTor Server {SystemInfo.Current.ApplicationVersionString} started.");

                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

                _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments, _runtimeContext).Configure();

                _webHost = _serviceProvider.GetRequiredService<IWebHost>();

                _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);
            }
            finally
            {
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);

                // Logged only when a minimum activity date is configured, formatted year-month-day
                // with the invariant culture so the log does not vary with locale.
                if (appSettings.MinActivityDate().HasValue)
                    ApplicationLog.WriteInfo("Minimum activity date: {0}", appSettings.MinActivityDate().Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Only records the application stop entry; stopping the host is Stop's job.
        /// </summary>
        public void Shutdown()
        {
            ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        }

        /// <summary>
        /// Writes to the console only when it actually creates the directory.
        /// </summary>
        private static void EnsureDirectoryExists(string directory)
        {
            if (!Directory.Exists(directory))
            {
                Console.WriteLine("Creating directory: {0}", directory);
                Directory.CreateDirectory(directory);
            }
        }
    }

    /// <summary>
    /// Adapts the controller to the Windows service manager. The controller must already be
    /// initialized, because neither callback calls Initialize.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WebHostService : ServiceBase
    {
        private readonly WebHostController _webHostController;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public WebHostService(WebHostController webHostController)
        {
            _webHostController = webHostController;
            this.ServiceName = WindowsServiceHelper.ServiceName;
        }

        /// <summary>
        /// Start runs on a pool thread, so the service start callback returns at once instead of
        /// blocking while services start. Its exceptions are logged here because nothing awaits the
        /// task.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Task.Run(() =>
            {
                try
                {
                    _webHostController.Start(_cancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            });
        }

        /// <summary>
        /// The token is cancelled before Stop, so a Start still running on the pool thread is told
        /// to give up starting services.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                _cancellationTokenSource.Cancel();
                _webHostController.Stop("Windows service stop command received");
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Failures in logging itself are swallowed, so a service callback never throws from its
        /// error path.
        /// </summary>
        private void LogError(Exception ex)
        {
            try
            {
                ApplicationLog.WriteError(ex);
            }
            catch (Exception)
            {
            }
        }
    }
}
