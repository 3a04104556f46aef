/*
 * Tells whether the client's service registered with the ID server, from what the service wrote to
 * its own log. After a restart it polls, up to the timeout, only the log text written after the
 * call began; otherwise it reads the existing log once. The last registration line read decides.
 * It never throws: a missing or unreadable log gives the 'unknown' state.
 */
namespace ELTEVEX.RemoteSupport;

internal static class RegistrationCheck
{
    /// <summary>Logged by the client when the ID server accepted its registration.</summary>
    public const string RegisteredMarker = "registered with rendezvous server";
    /// <summary>Logged by the client when a registration attempt failed.</summary>
    public const string FailedMarker = "failed to register";
    /// <summary>Logged when the server rejected the client's ID, after which it picks a new one.</summary>
    public const string IdChangedMarker = "UUID_MISMATCH";

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly Result NoLog = new("unknown", "no service log to read", false);

    public sealed record Result(string State, string Detail, bool IdChanged);

    public static Result Wait(TimeSpan timeout, bool serviceRestarted)
    {
        try
        {
            var log = NewestLog();
            if (!serviceRestarted)
            {
                if (log == null)
                {
                    return NoLog;
                }
                string text = ReadFrom(log, 0);
                return Judge(text) ?? new Result("unknown", $"{log.Name} holds no registration line", IdChanged(text));
            }

            // Only text written after this point counts: the log before the restart describes the
            // previous configuration.
            string? startName = log?.FullName;
            long startLength = log?.Length ?? 0;
            var deadline = DateTime.UtcNow + timeout;
            string seen = string.Empty;
            while (true)
            {
                log = NewestLog();
                if (log != null)
                {
                    seen = ReadFrom(log, log.FullName == startName ? startLength : 0);
                    var judged = Judge(seen);
                    if (judged != null)
                    {
                        return judged;
                    }
                }
                if (DateTime.UtcNow >= deadline)
                {
                    break;
                }
                Thread.Sleep(PollInterval);
            }
            return log == null
                ? NoLog
                : new Result("unconfirmed", $"no registration logged within {timeout.TotalSeconds:0}s of the restart", IdChanged(seen));
        }
        catch (Exception ex)
        {
            return new Result("unknown", $"service log could not be read: {ex.GetType().Name}: {ex.Message}", false);
        }
    }

    /// <summary>Null when the text holds no registration line.</summary>
    private static Result? Judge(string text)
    {
        foreach (var line in text.Split('\n').Reverse())
        {
            if (line.Contains(RegisteredMarker, StringComparison.OrdinalIgnoreCase))
            {
                return new Result("confirmed", ProcessRunner.Truncate(line, 300), IdChanged(text));
            }
            if (line.Contains(FailedMarker, StringComparison.OrdinalIgnoreCase))
            {
                return new Result("unconfirmed", ProcessRunner.Truncate(line, 300), IdChanged(text));
            }
        }
        return null;
    }

    private static bool IdChanged(string text) => text.Contains(IdChangedMarker, StringComparison.Ordinal);

    private static FileInfo? NewestLog()
    {
        string dir = RustDeskLocator.ServiceLogDirectory;
        return Directory.Exists(dir)
            ? new DirectoryInfo(dir).EnumerateFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
            : null;
    }

    /// <summary>
    /// The client holds its log open for writing, so it is opened read-only with full sharing. A
    /// log that shrank since the offset was taken was started anew and is read whole.
    /// </summary>
    private static string ReadFrom(FileInfo log, long offset)
    {
        using var fs = new FileStream(log.FullName, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        fs.Position = offset <= fs.Length ? offset : 0;
        using var reader = new StreamReader(fs);
        return reader.ReadToEnd();
    }
}
