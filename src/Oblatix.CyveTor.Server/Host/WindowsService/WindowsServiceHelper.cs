/*
 * Wraps installing and removing the service around sc.exe, and status changes around
 * ServiceController, all under the service name CyveTorServer. Run hands the web host to the
 * Windows service control manager through a ServiceBase. The bool results report success, but a
 * status change that does not arrive within a minute throws instead.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Server.Shell;

namespace Oblatix.CyveTor.Server.Host.WindowsService;

/// <summary>
/// Installs, controls and runs CyveTor Server as a Windows service (<c>CyraRel service</c>). Windows only.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsServiceHelper
{
    public const string ServiceName = "CyveTorServer";

    public static void Initialize(GlobalAppSettings appSettings)
    {
        // The service runs with the same settings as the console host: nothing to prepare.
    }

    public static void Run(WebHostController webHostController) => ServiceBase.Run(new WebHostService(webHostController));

    /// <summary>
    /// The escaped quotes keep the executable path as one token inside binPath, followed by the
    /// service argument; start= auto makes Windows start the service itself.
    /// </summary>
    public static bool Install() =>
        RunServiceControl($"create {ServiceName} binPath= \"\\\"{Path.Combine(Paths.ApplicationDir, "CyraRel.exe")}\\\" service\" start= auto DisplayName= \"CyveTor Server\"");

    /// <summary>
    /// Counts as success when the service is not installed. Otherwise the service is stopped first,
    /// and the delete runs only if the stop succeeded.
    /// </summary>
    public static bool Uninstall() => !IsInstalled() || (Stop() && RunServiceControl($"delete {ServiceName}"));

    public static bool Start() => ChangeStatus(s => s.Start(), ServiceControllerStatus.Running);

    /// <summary>
    /// A service that is not running, or not installed, needs no stop and counts as success.
    /// </summary>
    public static bool Stop() => !IsRunning() || ChangeStatus(s => s.Stop(), ServiceControllerStatus.Stopped);

    public static bool IsInstalled() => ServiceController.GetServices().Any(s => s.ServiceName == ServiceName);

    public static bool IsRunning()
    {
        // Checked first because reading the Status of a service that does not exist throws.
        if (!IsInstalled())
        {
            return false;
        }

        using var service = new ServiceController(ServiceName);
        return service.Status == ServiceControllerStatus.Running;
    }

    private static bool ChangeStatus(Action<ServiceController> change, ServiceControllerStatus status)
    {
        using var service = new ServiceController(ServiceName);
        change(service);
        // WaitForStatus throws a TimeoutException after one minute, so this method either returns
        // true or throws.
        service.WaitForStatus(status, TimeSpan.FromMinutes(1));
        ConsoleWriter.Success($"Service {ServiceName}: {status}.");
        return true;
    }

    private static bool RunServiceControl(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            ConsoleWriter.Error($"sc.exe {arguments} failed: exit code {process.ExitCode}");
        }

        return process.ExitCode == 0;
    }
}
