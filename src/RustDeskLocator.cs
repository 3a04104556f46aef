/*
 * Locates the installed client executable, its Windows service and the config files it uses.
 * FindExecutable tries, in order, the executable named in a candidate service's registry
 * ImagePath, then the InstallLocation from the 64- and 32-bit uninstall keys, then the RustDesk
 * folder under each Program Files root. FindServiceName uses the same image-path parsing to tie a
 * service to that executable. The path members and FindUserConfigs give the service profile's
 * config and every per-user config file that exists.
 */
using System.ServiceProcess;
using Microsoft.Win32;

namespace ELTEVEX.RemoteSupport;

internal static class RustDeskLocator
{
    private static readonly string[] CandidateServiceNames = ["RustDesk", "rustdesk", "RustDeskService"];

    /// <summary>
    /// Every returned path is confirmed to exist and made absolute, and null means all three
    /// sources failed. Registry errors on the uninstall keys are swallowed so the search continues.
    /// </summary>
    public static string? FindExecutable()
    {
        foreach (var name in CandidateServiceNames)
        {
            var exe = ExtractExecutable(GetServiceImagePath(name));
            if (exe != null && File.Exists(exe))
                return Path.GetFullPath(exe);
        }

        foreach (var key in new[]
                 {
                     @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RustDesk",
                     @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\RustDesk",
                 })
        {
            try
            {
                using var sub = Registry.LocalMachine.OpenSubKey(key);
                if (sub?.GetValue("InstallLocation") is string location && !string.IsNullOrWhiteSpace(location))
                {
                    var candidate = Path.Combine(location.Trim().Trim('"'), "rustdesk.exe");
                    if (File.Exists(candidate)) return Path.GetFullPath(candidate);
                }
            }
            catch { }
        }

        foreach (var root in new[]
                 {
                     Environment.GetEnvironmentVariable("ProgramW6432"),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                 })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            var candidate = Path.Combine(root, "RustDesk", "rustdesk.exe");
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        }

        return null;
    }

    public static string GetFileVersion(string exePath)
    {
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
            return info.FileVersion ?? info.ProductVersion ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// A candidate name is accepted outright when exePath is null. Otherwise its image must point
    /// at the same executable. Next, every installed service is tried by image path, then by a
    /// display name starting with "RustDesk". Every enumerated controller is disposed on every path
    /// out.
    /// </summary>
    public static string? FindServiceName(string? exePath)
    {
        foreach (var name in CandidateServiceNames)
        {
            if (!ServiceExists(name, out var actual) || actual is null) continue;
            if (exePath is null || ImagePathMatches(actual, exePath)) return actual;
        }

        ServiceController[] all;
        try
        {
            all = ServiceController.GetServices();
        }
        catch (Exception e)
        {
            Log.Warn("Service enumeration failed: " + e.GetType().Name + ": " + e.Message);
            return null;
        }

        try
        {
            if (exePath != null)
            {
                foreach (var sc in all)
                    if (ImagePathMatches(sc.ServiceName, exePath))
                        return sc.ServiceName;
            }

            foreach (var sc in all)
            {
                var display = SafeDisplayName(sc);
                if (display.StartsWith("RustDesk", StringComparison.OrdinalIgnoreCase))
                    return sc.ServiceName;
            }
        }
        finally
        {
            foreach (var sc in all)
                sc.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Reading Status forces the lookup, and an InvalidOperationException from it is treated as the
    /// service not existing. Any other error is logged and also returns false.
    /// </summary>
    public static bool ServiceExists(string name, out string? actualName)
    {
        actualName = null;
        try
        {
            using var sc = new ServiceController(name);
            _ = sc.Status;
            actualName = sc.ServiceName;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Exception e)
        {
            Log.Warn($"Service probe '{name}': {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// The comparison is between full paths and ignores case. A missing image path or an unparsable
    /// path yields false.
    /// </summary>
    public static bool ImagePathMatches(string serviceName, string exePath)
    {
        var exe = ExtractExecutable(GetServiceImagePath(serviceName));
        if (exe == null) return false;
        try
        {
            return string.Equals(Path.GetFullPath(exe), Path.GetFullPath(exePath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True only when the image path contains "--service" and does not contain "--import-config".
    /// </summary>
    public static bool IsServiceFinalForm(string serviceName, out string? imagePath)
    {
        imagePath = GetServiceImagePath(serviceName);
        return imagePath != null &&
               imagePath.Contains("--service", StringComparison.OrdinalIgnoreCase) &&
               !imagePath.Contains("--import-config", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the raw, unexpanded registry text, or null on any error. ExtractExecutable performs
    /// the expansion.
    /// </summary>
    public static string? GetServiceImagePath(string serviceName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + serviceName);
            return key?.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Environment variables are expanded and a leading \??\ is dropped. For "\"C:\Program
    /// Files\RustDesk\rustdesk.exe\" --service", the text inside the quotes is returned. An
    /// unclosed quote or empty quotes give null. An unquoted path is cut just after ".exe", or
    /// returned whole when ".exe" is absent or starts the string.
    /// </summary>
    public static string? ExtractExecutable(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;
        var expanded = Environment.ExpandEnvironmentVariables(imagePath.Trim());

        if (expanded.StartsWith(@"\??\", StringComparison.Ordinal))
            expanded = expanded[4..];

        if (expanded.StartsWith("\"", StringComparison.Ordinal))
        {
            var closing = expanded.IndexOf('"', 1);
            return closing > 1 ? expanded.Substring(1, closing - 1) : null;
        }

        var exeIndex = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeIndex > 0 ? expanded.Substring(0, exeIndex + 4) : expanded;
    }

    private static string SafeDisplayName(ServiceController sc)
    {
        try { return sc.DisplayName ?? string.Empty; }
        catch { return string.Empty; }
    }

    public static string ServiceConfigDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        "ServiceProfiles", "LocalService", "AppData", "Roaming", "RustDesk", "config");

    public static string ServiceConfigPath => Path.Combine(ServiceConfigDirectory, "RustDesk2.toml");

    public static string ServiceLogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        "ServiceProfiles", "LocalService", "AppData", "Roaming", "RustDesk", "log", "server");

    /// <summary>
    /// Starts with the current user's roaming file, then sweeps each profile folder under the
    /// parent of PUBLIC, or under Users on the Windows drive. Only existing files are kept, and
    /// duplicates are dropped ignoring case. A failed sweep is logged and keeps what was already
    /// found.
    /// </summary>
    public static List<string> FindUserConfigs()
    {
        var results = new List<string>();

        static void Add(List<string> list, string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            foreach (var existing in list)
                if (string.Equals(existing, path, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(path);
        }

        Add(results, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RustDesk", "config", "RustDesk2.toml"));

        try
        {
            var systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
            var usersRoot = Environment.GetEnvironmentVariable("PUBLIC") is { } pub && !string.IsNullOrWhiteSpace(pub)
                ? Path.GetDirectoryName(pub)
                : Path.Combine(systemDrive, "Users");

            if (usersRoot != null && Directory.Exists(usersRoot))
            {
                foreach (var dir in Directory.EnumerateDirectories(usersRoot))
                {
                    var name = Path.GetFileName(dir);
                    if (name.Equals("Public", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Default User", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("All Users", StringComparison.OrdinalIgnoreCase))
                        continue;

                    Add(results, Path.Combine(dir, "AppData", "Roaming", "RustDesk", "config", "RustDesk2.toml"));
                }
            }
        }
        catch (Exception e)
        {
            Log.Warn("Profile sweep failed: " + e.GetType().Name + ": " + e.Message);
        }

        return results;
    }
}
