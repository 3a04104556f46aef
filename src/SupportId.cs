/*
 * Reads the machine's support ID by running the client with --get-id and picking a plausible line
 * from its standard output. It stores the last good ID, with a UTC timestamp, through
 * MachineState. On timeout, exception or no matching line, the result carries a null ID and a
 * reason in Detail. Format only reshapes an ID for display.
 */
using System.Text.RegularExpressions;

namespace ELTEVEX.RemoteSupport;

/// <summary>
/// Support-ID retrieval and caching. Nothing here fabricates an ID; on failure the value stays empty.
/// </summary>
internal static partial class SupportId
{
    // Source-generated rather than built at runtime.
    [GeneratedRegex(@"^[A-Za-z0-9_\-]{6,32}$")]
    private static partial Regex IdPattern();

    public sealed record Result(string? Id, string Detail);

    /// <summary>Live query: <c>rustdesk --get-id</c> is the documented way to read the current ID.</summary>
    public static Result QueryLive(string exePath)
    {
        try
        {
            var result = ProcessRunner.Run(exePath, "--get-id", TimeSpan.FromSeconds(20), Path.GetDirectoryName(exePath));
            if (result.TimedOut)
            {
                return new Result(null, "--get-id timed out");
            }

            string? candidate = null;
            // Trimming each line also strips carriage returns, so Windows line endings still match
            // the pattern of 6 to 32 letters, digits, underscores or hyphens.
            foreach (var raw in result.StdOut.Split('\n'))
            {
                var line = raw.Trim();
                if (!IdPattern().IsMatch(line))
                {
                    continue;
                }

                // Prefer a numeric line.
                if (long.TryParse(line, out _))
                {
                    // The first all-digit line wins, even if a non-numeric candidate appeared
                    // before it.
                    return new Result(line, $"--get-id exit {result.ExitCode}");
                }

                // A grammar-valid but non-numeric candidate is kept only as a fallback when no
                // numeric line appears anywhere in output.
                candidate ??= line;
            }

            if (candidate != null)
            {
                return new Result(candidate, $"--get-id exit {result.ExitCode}");
            }

            return new Result(null, $"--get-id exit {result.ExitCode} produced no ID ({ProcessRunner.Truncate(result.Output, 120)})");
        }
        catch (Exception ex)
        {
            return new Result(null, "--get-id failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Last known good ID from ELTEVEX registry state, or null.</summary>
    public static string? Cached() => MachineState.Read(ProductInfo.RegSupportId);

    public static void Cache(string id)
    {
        MachineState.Write(ProductInfo.RegSupportId, id);
        // The ID is written before its timestamp. The "O" format stores the UTC time in round-trip
        // ISO 8601 form.
        MachineState.Write(ProductInfo.RegSupportIdUpdatedUtc, DateTime.UtcNow.ToString("O"));
    }

    /// <summary>Inserts a space every three digits for readability ("123 456 789"). Display only.</summary>
    public static string Format(string id)
    {
        // IDs shorter than seven characters, or that do not parse as a long, are returned
        // unchanged. Otherwise grouping runs from the left, so 123456789 becomes "123 456 789" and
        // 1234567 becomes "123 456 7".
        if (id.Length < 7 || !long.TryParse(id, out _))
        {
            return id;
        }

        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < id.Length; i++)
        {
            if (i > 0 && i % 3 == 0)
            {
                sb.Append(' ');
            }

            sb.Append(id[i]);
        }

        return sb.ToString();
    }
}
