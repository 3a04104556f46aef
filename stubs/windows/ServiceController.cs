/*
 * Stand-in for the Windows service control manager, compiled only when the build is not on
 * Windows. A service is the stand-in registry key SYSTEM\CurrentControlSet\Services\NAME
 * (ImagePath, DisplayName, Start: 2 automatic, 3 manual, 4 disabled); whether it runs is kept in the
 * file services/NAME of the machine folder. Start runs the ImagePath command once and marks the
 * service running; like the real one it fails with error 1053 when the image is not the client's
 * --service form. Stop marks it stopped.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace System.ServiceProcess;

internal enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4 }

internal enum ServiceStartMode { Automatic = 2, Manual = 3, Disabled = 4 }

internal sealed class TimeoutException(string message) : Exception(message);

internal sealed class ServiceController(string name) : IDisposable
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    public string ServiceName { get; } = name;

    public string DisplayName => Value("DisplayName") ?? ServiceName;

    public ServiceStartMode StartType => (ServiceStartMode)int.Parse(Value("Start") ?? "3");

    public ServiceControllerStatus Status
    {
        get
        {
            _ = Key();
            return File.Exists(StateFile) && File.ReadAllText(StateFile) == "Running"
                ? ServiceControllerStatus.Running
                : ServiceControllerStatus.Stopped;
        }
    }

    public bool CanStop => Status == ServiceControllerStatus.Running;

    private string StateFile => Path.GetFullPath(Path.Combine("services", ServiceName));

    public static ServiceController[] GetServices()
    {
        string folder = Path.Combine("registry", "HKLM", ServicesKey.Replace('\\', '/'));
        return Directory.Exists(folder)
            ? Directory.GetDirectories(folder).Select(d => new ServiceController(Path.GetFileName(d))).ToArray()
            : [];
    }

    public void Refresh()
    {
    }

    public void Start()
    {
        string image = Value("ImagePath") ?? string.Empty;
        int quote = image.StartsWith('"') ? image.IndexOf('"', 1) : -1;
        string exe = quote > 0 ? image[1..quote] : image.Split(' ')[0];
        if (image[(quote > 0 ? quote + 1 : exe.Length)..].Trim() != "--service")
        {
            throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.",
                new Win32Exception(1053, "The service did not respond to the start or control request in a timely fashion."));
        }
        using (var process = Process.Start(new ProcessStartInfo(exe, "--service") { UseShellExecute = false }))
        {
            process?.WaitForExit(30_000);
        }
        SetState("Running");
    }

    public void Stop() => SetState("Stopped");

    public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Status != desired)
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException("Time out has expired and the operation has not been completed.");
            }
            Thread.Sleep(250);
        }
    }

    public void Dispose()
    {
    }

    /// <summary>Throws InvalidOperationException, as the real controller does, for a missing service.</summary>
    private RegistryKey Key() => Registry.LocalMachine.OpenSubKey($@"{ServicesKey}\{ServiceName}")
        ?? throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");

    private string? Value(string valueName)
    {
        using var key = Key();
        return key.GetValue(valueName) as string;
    }

    private void SetState(string state)
    {
        _ = Key();
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        File.WriteAllText(StateFile, state);
    }
}
