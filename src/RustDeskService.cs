/*
 * Controls one Windows service through the Service Control Manager. It reads the service's facts,
 * stops and starts it with bounded waits, forces an automatic start type through sc.exe, and waits
 * for the client's installer to register the service in its final form. Start and WaitForService
 * both check RustDeskLocator.IsServiceFinalForm, so a transient install registration is neither
 * started nor accepted. InstallService runs the client's own install command and then defers to
 * WaitForService, whose returned name is what the other methods take. Describe, IsRunning, Stop,
 * Start and EnsureAutomaticStart catch their own errors and return null or false.
 */
using System.ServiceProcess;

namespace ELTEVEX.RemoteSupport;

/// <summary>
/// Service-level operations: identification, status, start-type reconciliation, and staged waits.
///
/// Deliberate omissions:
///   - No <c>sc.exe delete</c>, no <c>taskkill</c>, no <c>Stop-Process</c>, no registry surgery.
///   - The existing <c>RustDesk</c> service is never removed. Reconfiguration reuses the existing
///     service and issues only a true service stop/start through the service controller.
/// </summary>
internal static class RustDeskService
{
    /// <summary>
    /// Upper bounds for the staged waits: a stop or a start waits at most 45 s or 90 s for its
    /// target status, and install polling checks every 2 s for up to 150 s, so at most about 75
    /// polls.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan InstallPollTotal = TimeSpan.FromSeconds(150);
    private static readonly TimeSpan InstallPollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long the newly registered <c>ImagePath</c> must remain unchanged before the service is
    /// accepted. RustDesk's installer transiently registers
    /// <c>RustDesk --import-config "..."</c> as a service rather than going straight to
    /// <c>--install-service</c>, so two consecutive polls agreeing on the final form could
    /// return a registration that failed milliseconds later.
    /// </summary>
    private static readonly TimeSpan StableWindow = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Any failure while reading the service is logged and becomes null, for example when the named
    /// service does not exist, so null means unknown rather than stopped.
    /// </summary>
    public static ServiceFacts? Describe(string serviceName)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            return new ServiceFacts(
                controller.ServiceName,
                controller.DisplayName,
                controller.Status,
                controller.StartType,
                RustDeskLocator.GetServiceImagePath(serviceName));
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not describe service '{serviceName}': {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Any exception, including a missing service, reads as not running, so false does not prove
    /// the service exists.
    /// </summary>
    public static bool IsRunning(string serviceName)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stops the service through the SCM only. No process is killed.
    /// Returns whether the service is stopped on exit.
    /// </summary>
    public static bool Stop(string serviceName, out bool wasRunning)
    {
        wasRunning = false;
        try
        {
            using var controller = new ServiceController(serviceName);
            controller.Refresh();
            // Any state other than Stopped counts as running, including StartPending and
            // StopPending.
            wasRunning = controller.Status != ServiceControllerStatus.Stopped;
            if (!wasRunning)
            {
                return true;
            }

            // A stop already in progress is only waited on; no second stop request is sent.
            if (controller.Status == ServiceControllerStatus.StopPending)
            {
                controller.WaitForStatus(ServiceControllerStatus.Stopped, StopTimeout);
                controller.Refresh();
                return controller.Status == ServiceControllerStatus.Stopped;
            }

            // Since no process is ever killed, a service that refuses stop requests cannot be
            // stopped here, and the method reports failure.
            if (!controller.CanStop)
            {
                Log.Error("Service reports CanStop = false.");
                return false;
            }

            Log.Info($"Stopping service '{serviceName}' (SCM stop request; no process is killed)...");
            controller.Stop();
            // WaitForStatus throws System.ServiceProcess.TimeoutException once StopTimeout passes,
            // and the first handler turns that into a logged false. The Refresh that follows
            // re-reads the status so the return reflects the SCM rather than a cached value.
            controller.WaitForStatus(ServiceControllerStatus.Stopped, StopTimeout);
            controller.Refresh();
            return controller.Status == ServiceControllerStatus.Stopped;
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            Log.Error($"Timed out after {StopTimeout.TotalSeconds:0}s waiting for the service to stop.");
            return false;
        }
        catch (Exception ex)
        {
            Log.Exception("Service stop failed", ex);
            return false;
        }
    }

    public static bool Start(string serviceName)
    {
        try
        {
            // Pre-flight: never start a service whose ImagePath is not RustDesk's own
            // `--service` entry point. RustDesk registers a transient import/rewrite form under
            // the same service name during installation, and Service Control Manager refuses it
            // with error 1053 - which looks, from the outside, like "the service fails to
            // start". The service is started by whoever registered its final form; this
            // method only operates on one.
            if (!RustDeskLocator.IsServiceFinalForm(serviceName, out var shape))
            {
                Log.Error($"Refusing to start '{serviceName}': its ImagePath is not the RustDesk service entry point ({shape ?? "unknown"}). Starting it would fail with error 1053.");
                return false;
            }

            using var controller = new ServiceController(serviceName);
            controller.Refresh();
            if (controller.Status == ServiceControllerStatus.Running)
            {
                return true;
            }

            // A pending start is joined by waiting rather than by a second Start call.
            if (controller.Status != ServiceControllerStatus.StartPending)
            {
                Log.Info($"Starting service '{serviceName}'...");
                controller.Start();
            }

            controller.WaitForStatus(ServiceControllerStatus.Running, StartTimeout);
            controller.Refresh();
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            Log.Error($"Timed out after {StartTimeout.TotalSeconds:0}s waiting for the service to start.");
            return false;
        }
        catch (Exception ex)
        {
            // ServiceController.Start wraps SCM failures in an exception whose inner
            // Win32Exception carries the native code, such as 1053. That code is logged before the
            // general exception.
            if (ex.InnerException is System.ComponentModel.Win32Exception win32)
            {
                Log.Error($"Service start failed: Win32 error {win32.NativeErrorCode} - {win32.Message}");
            }

            Log.Exception("Service start failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Sets the <c>Automatic</c> start type if it is not already.
    /// </summary>
    public static bool EnsureAutomaticStart(string serviceName)
    {
        try
        {
            using (var controller = new ServiceController(serviceName))
            {
                // Returning early here means sc.exe runs only when a change is actually needed.
                if (controller.StartType == ServiceStartMode.Automatic)
                {
                    return true;
                }

                Log.Warn($"Service start type is {controller.StartType}; setting Automatic for reboot persistence.");
            }

            // The name is placed inside double quotes on the sc.exe command line, so an embedded
            // quote would end the argument early; such names are rejected instead.
            if (serviceName.Contains('"'))
            {
                Log.Error($"Refusing to pass service name '{serviceName}' to sc.exe: it contains a quote.");
                return false;
            }

            // sc.exe is the least invasive SCM interface for the one attribute ServiceController
            // does not expose. `start= auto` is the documented "auto-start" value.
            var result = ProcessRunner.Run("sc.exe", $"config \"{serviceName}\" start= auto", TimeSpan.FromSeconds(30), null);
            // The exit code is only logged. Success is decided by reading the start type back, so
            // a zero exit without the change still yields false.
            Log.Info($"sc.exe config exit {result.ExitCode}: {ProcessRunner.Truncate(result.Output, 200)}");

            // Re-open: the handle cached by ServiceController predates the change.
            using var verify = new ServiceController(serviceName);
            return verify.StartType == ServiceStartMode.Automatic;
        }
        catch (Exception ex)
        {
            Log.Exception("EnsureAutomaticStart", ex);
            return false;
        }
    }

    /// <summary>
    /// Asks RustDesk to (re)install its own service. This is a documented RustDesk command,
    /// not a control path invented here.
    /// </summary>
    public static string? InstallService(string exePath)
    {
        Log.Info($"Installing service: \"{exePath}\" --install-service");

        // A firewall prompt from --install-service may leave the process stalled; the staged wait
        // below then tolerates it.
        var result = ProcessRunner.Run(exePath, "--install-service", TimeSpan.FromSeconds(120),
            Path.GetDirectoryName(exePath));
        // The exit code and any timeout are only logged. Success is judged solely by whether
        // WaitForService then finds the registration, which tolerates an installer still stalled
        // after 120 s.
        Log.Info($"--install-service exit {result.ExitCode}{(result.TimedOut ? " (timed out)" : "")}: {ProcessRunner.Truncate(result.Output, 300)}");

        return WaitForService(exePath, InstallPollTotal);
    }

    /// <summary>
    /// Polls until a service exists whose ImagePath points at <paramref name="exePath"/>,
    /// returning its name or <c>null</c>. Tolerates a firewall prompt stalling
    /// <c>--install-service</c>.
    /// </summary>
    public static string? WaitForService(string exePath, TimeSpan total)
    {
        // The deadline uses UTC so local clock shifts do not stretch or cut the wait. A zero or
        // negative total skips the loop and returns null.
        var deadline = DateTime.UtcNow + total;
        var attempts = 0;

        // The last transient shape is kept so each change is logged once and the failure message
        // can name it.
        string? lastTransient = null;
        DateTime? stableSince = null;
        string? stableName = null;

        while (DateTime.UtcNow < deadline)
        {
            attempts++;
            var name = RustDeskLocator.FindServiceName(exePath);

            if (name == null)
            {
                // The service is absent now. Restart the stability clock so a later appearance
                // is judged afresh.
                stableSince = null;
                stableName = null;
                Thread.Sleep(InstallPollInterval);
                continue;
            }

            if (RustDeskLocator.IsServiceFinalForm(name, out var shape))
            {
                // RustDesk's installer first registers a transient `--import-config` service and
                // immediately rewrites it. A registration seen in that window points at a service
                // SCM will refuse to start (error 1053), so acceptance requires the registered
                // ImagePath to hold unchanged for StableWindow.
                if (stableName != name || stableSince == null)
                {
                    stableName = name;
                    stableSince = DateTime.UtcNow;
                }

                // Example with 2 s polls and a 4 s window: the first final-form sighting at t=0
                // holds 0 s, the next at about t=2 holds about 2 s, and the third at t≥4 is
                // accepted. Acceptance therefore normally takes three consecutive final-form polls
                // of the same name.
                var held = DateTime.UtcNow - stableSince.Value;
                if (held >= StableWindow)
                {
                    Log.Info($"Service '{name}' is registered in its final form (attempt {attempts}): {shape}");
                    return name;
                }
            }
            else
            {
                // Present but still RustDesk's transient incarnation. Reset the stability clock:
                // the service is being rewritten underneath us.
                stableSince = null;
                stableName = null;

                // This logs only when the transient shape changes, so a long stall produces one
                // line instead of one every 2 s.
                if (shape != lastTransient)
                {
                    lastTransient = shape;
                    Log.Info($"Service '{name}' exists but is RustDesk's transient install incarnation ({shape}); waiting for the final --service form...");
                }
            }

            // Sleeping after a final-form poll that has not yet held long enough is what lets the
            // stability window elapse.
            Thread.Sleep(InstallPollInterval);
        }

        // This is also reached when a final form was seen but had not yet held for StableWindow
        // when the deadline passed.
        Log.Error($"No RustDesk service in its final --service form appeared within {total.TotalSeconds:0}s" + (lastTransient != null ? $" (last seen: {lastTransient})." : "."));
        return null;
    }

    public static bool WaitForFile(string path, TimeSpan total)
    {
        var deadline = DateTime.UtcNow + total;
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(path))
            {
                return true;
            }
            Thread.Sleep(1000);
        }

        // One last check after the deadline catches a file created during the final one-second
        // sleep. It also gives a single check when total is zero or negative.
        return File.Exists(path);
    }
}
