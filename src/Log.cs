/*
 * Keeps one process-wide log. Start tries the machine-wide ProgramData folder first and the user's
 * LocalAppData second, creates a file named after the mode and a UTC stamp, then writes a header
 * describing the machine. Every Info, Warn, Error, Exception and Plain call goes through Write,
 * which, under one lock, echoes to the console when allowed and appends a line to the file. Write
 * failures are swallowed. Calls made before Start reach neither file nor console.
 */
using System;
using System.IO;
using System.Text;

namespace ELTEVEX.RemoteSupport;

/// <summary>
/// Logs to a file first, console second.
///
/// The file is the diagnostic of record. Every message here goes to a timestamped
/// log file, and to the console for manually-run sessions.
/// </summary>
internal static class Log
{
    /// <summary>
    /// Serializes console and file output so lines from different threads do not interleave.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _path;
    private static bool _consoleAvailable;

    /// <summary>
    /// Stays null when neither directory could be written.
    /// </summary>
    public static string? Path => _path;

    public static string MachineLogDirectory =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ELTEVEX", "RemoteSupport", "Logs");

    public static string UserLogDirectory =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ELTEVEX", "RemoteSupport", "Logs");

    public static void Start(string mode, bool consoleAvailable)
    {
        _consoleAvailable = consoleAvailable;
        // The millisecond UTC stamp gives each run its own file name.
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
        foreach (string dir in new[] { MachineLogDirectory, UserLogDirectory })
        {
            try
            {
                Directory.CreateDirectory(dir);
                string file = System.IO.Path.Combine(dir, $"ELTEVEX-RemoteSupport-{mode}-{stamp}.log");
                // Appending empty text creates the file and proves it is writable before _path is
                // set.
                File.AppendAllText(file, string.Empty, Encoding.UTF8);
                _path = file;
                break;
            }
            catch
            {
                // Try the next location. A machine-wide log is preferred.
            }
        }

        Info($"{ProductInfo.ProductName} {ProductInfo.Version} - mode: {mode}");
        Info($"UTC: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}  Local: {DateTime.Now:yyyy-MM-dd HH:mm:ss} ({TimeZoneInfo.Local.Id})");
        Info($"Windows: {Environment.OSVersion.VersionString}  64-bit OS: {Environment.Is64BitOperatingSystem}  Process: {(Environment.Is64BitProcess ? "x64" : "x86")}");
        Info("Machine: " + Environment.MachineName);
        Info("Log file: " + (_path ?? "(console only)"));
    }

    public static void Info(string message) => Write("INFO ", message);

    public static void Warn(string message) => Write("WARN ", message);

    public static void Error(string message) => Write("ERROR", message);

    /// <summary>
    /// Stack trace lines are written with blank padding in the level column so they align under the
    /// error. Only the first inner exception is reported.
    /// </summary>
    public static void Exception(string context, Exception ex)
    {
        Error($"{context}: {ex.GetType().FullName}: {ex.Message}");
        if (ex.StackTrace != null)
        {
            foreach (var line in ex.StackTrace.Split('\n'))
            {
                Write("     ", line.TrimEnd('\r'));
            }
        }
        if (ex.InnerException != null)
        {
            Error("  inner: " + ex.InnerException.GetType().FullName + ": " + ex.InnerException.Message);
        }
    }

    /// <summary>
    /// Plain text gets no time or level in the file either.
    /// </summary>
    public static void Plain(string message) => Write(null, message);

    private static void Write(string? level, string message)
    {
        // File lines carry local time, while the file name uses UTC.
        string fileText = level == null ? message : $"{DateTime.Now:HH:mm:ss.fff} {level} {message}";

        lock (Gate)
        {
            if (_consoleAvailable)
            {
                try
                {
                    Console.WriteLine(message);
                }
                catch
                {
                    // Console not attached or redirected to a dying pipe.
                }
            }

            if (_path != null)
            {
                try
                {
                    // The file is opened and closed for each line, so every line already written
                    // stays on disk even if the process ends abruptly.
                    File.AppendAllText(_path, fileText + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                    // Losing a log line must never become a configuration failure.
                }
            }
        }
    }
}
