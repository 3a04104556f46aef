/*
 * Builds a temp folder laid out as a machine and makes it the current directory. It points PUBLIC,
 * ProgramW6432 and XDG_CONFIG_HOME into it and puts stubs/bin first on PATH. Every path property
 * is derived from Root, so tests and the code under test resolve the same files. Environment
 * variables and the current directory are shared by the whole process, and Dispose restores them
 * from values captured before the constructor changed them.
 */
using Xunit;

namespace ELTEVEX.RemoteSupport.Tests;

/// <summary>
/// A new stand-in machine folder, entered as the current directory with the environment that
/// stubs/run sets, restored on Dispose.
/// </summary>
public sealed class StandInMachine : IDisposable
{
    private static readonly string[] Variables = ["PUBLIC", "ProgramW6432", "XDG_CONFIG_HOME", "PATH"];
    /// <summary>
    /// Field initializers run before the constructor body, so these are the original values. An
    /// unset variable is saved as null, and restoring null removes it again.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();

    /// <summary>
    /// Resolved once per process, when the type is first used.
    /// </summary>
    public static readonly string Stubs = FindStubs();
    public static string Assets => Path.Combine(Stubs, "assets");

    public string Root { get; } = Directory.CreateTempSubdirectory("eltevex-pc-").FullName;
    public string UserConfig => Path.Combine(Root, "Users", Environment.UserName, "AppData", "Roaming", "RustDesk", "config", "RustDesk2.toml");
    public string ServiceConfig => Path.Combine(Root, RustDeskLocator.ServiceConfigPath);
    public string ServiceKey => Path.Combine(Root, "registry", "HKLM", "SYSTEM", "CurrentControlSet", "Services", "RustDesk");
    public string ClientExe => Path.Combine(Root, "Program Files", "RustDesk", "rustdesk.exe");
    /// <summary>Written by the client stand-in each time the service starts it.</summary>
    public string ServiceRun => Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ServiceConfig))!, "service.pid");

    public StandInMachine()
    {
        Environment.SetEnvironmentVariable("PUBLIC", Path.Combine(Root, "Users", "Public"));
        Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(Root, "Program Files"));
        // Three GetDirectoryName steps go from the file to config, then RustDesk, then Roaming, so
        // XDG_CONFIG_HOME becomes Root/Users/<user>/AppData/Roaming.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(UserConfig))));
        // The ':' separator matches the Unix PATH format.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + ":" + _saved["PATH"]);
        Directory.SetCurrentDirectory(Root);
    }

    /// <summary>
    /// Runs the program in-process and returns its exit code.
    /// </summary>
    public int Configure(params string[] options) =>
        Program.Main(["configure", "--unattended", "--assets-dir", Assets, .. options]);

    /// <summary>Runs the installer stand-in directly, as an earlier install would have.</summary>
    public void InstallClient() =>
        Assert.Equal(0, ProcessRunner.Run(Path.Combine(Assets, "rustdesk-1.4.9-x86_64.exe"), "--silent-install", TimeSpan.FromSeconds(30), null).ExitCode);

    public string? State(string name) => MachineState.Read(name);

    /// <summary>
    /// Takes the ordinally greatest backup folder name as the newest.
    /// </summary>
    public static string NewestManifest() =>
        File.ReadAllText(Path.Combine(Directory.GetDirectories(Backup.BackupRootDirectory).Max(StringComparer.Ordinal)!, "MANIFEST.txt"));

    public void Dispose()
    {
        // The old directory is restored before deleting Root, so Root is no longer the current
        // directory. Cleanup errors are ignored so they cannot fail a test.
        Directory.SetCurrentDirectory(_previousDirectory);
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }

    private static string FindStubs()
    {
        // Walks up from the test output folder to the first ancestor that contains stubs.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                return Path.Combine(dir.FullName, "stubs");
            }
        }
        throw new DirectoryNotFoundException("stubs/ not found above the test folder");
    }
}
