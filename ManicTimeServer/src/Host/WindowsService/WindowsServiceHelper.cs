/*
 * Checks, queries and starts the Windows service named ManicTimeServer through ServiceController,
 * on Windows only. IsInstalled searches the installed services by name, because reading Status on
 * a controller for a missing service throws.
 */
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

/// <summary>The ManicTime Server Windows service.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsServiceHelper
{
    public const string ServiceName = "ManicTimeServer";

    public static bool IsInstalled() => ServiceController.GetServices().Any(s => s.ServiceName == ServiceName);

    public static bool IsRunning()
    {
        using var service = new ServiceController(ServiceName);
        return service.Status == ServiceControllerStatus.Running;
    }

    public static void Start()
    {
        using var service = new ServiceController(ServiceName);
        // Start only requests the start; it returns without waiting for the service to reach
        // Running.
        service.Start();
    }
}
