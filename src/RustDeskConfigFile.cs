/*
 * Rewrites the client's TOML-style config so the options section holds the fixed server settings,
 * and reports whether the file agrees with them. Apply reads the file as lines, runs SetOption
 * once per entry in EltevexOptions, and writes the file back only when a line differs. Verify and
 * TryGetOption read the file again from disk and compare values without changing it. All section
 * and key lookups go through FindSection and KeyOfLine. Writes replace the whole file from a
 * temporary copy.
 */
using System.Text;

namespace ELTEVEX.RemoteSupport;

internal static class RustDeskConfigFile
{
    private const string OptionsSection = "options";

    /// <summary>
    /// A null or empty value means the key must be removed by Apply, and Verify then accepts the
    /// key being absent or empty.
    /// </summary>
    public static readonly (string Key, string? Value)[] EltevexOptions =
    [
        ("custom-rendezvous-server", ProductInfo.IdServer),
        ("relay-server", ProductInfo.RelayServer),
        ("api-server", ProductInfo.ApiServer),
        ("key", ProductInfo.PublicKey),
        ("approve-mode", ProductInfo.ApproveMode),
    ];

    /// <summary>
    /// Returns true only when this call created the file; changed reports whether anything was
    /// written. A freshly created file always comes back with changed set, because its lone header
    /// gains the assignments.
    /// </summary>
    public static bool Apply(string path, bool createIfMissing, out bool changed)
    {
        var created = false;
        changed = false;
        if (!File.Exists(path))
        {
            if (!createIfMissing) return false;

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            WriteAtomic(path, new List<string> { "[" + OptionsSection + "]" });
            created = true;
        }

        var lines = ReadLines(path);
        var before = new List<string>(lines);
        foreach (var (key, value) in EltevexOptions)
            SetOption(lines, key, value);

        if (!SameContent(before, lines))
        {
            WriteAtomic(path, lines);
            changed = true;
        }
        return created;
    }

    public sealed record VerifyResult(bool Ok, string Detail);

    public static VerifyResult Verify(string path)
    {
        if (!File.Exists(path))
            return new VerifyResult(false, "file missing");

        var sb = new StringBuilder();
        var ok = true;
        foreach (var (key, value) in EltevexOptions)
        {
            var present = TryGetOption(path, key, out var actual);
            // For an empty expected value, both a missing line and api-server = '' count as a
            // match.
            var match = string.IsNullOrEmpty(value)
                ? !present || string.IsNullOrEmpty(actual)
                : present && string.Equals(actual, value, StringComparison.Ordinal);
            ok &= match;
            var expected = string.IsNullOrEmpty(value) ? "(absent)" : value;
            var got = present ? (string.IsNullOrEmpty(actual) ? "(empty)" : actual!) : "(absent)";
            sb.Append($"{key}: expected {expected}, got {got} -> {(match ? "OK" : "MISMATCH")}; ");
        }
        // Trimming removes the separator left after the last key.
        return new VerifyResult(ok, sb.ToString().TrimEnd(' ', ';'));
    }

    /// <summary>
    /// Rereads the file on each call, so Verify opens it once per option; the first matching key
    /// inside the section wins.
    /// </summary>
    public static bool TryGetOption(string path, string key, out string? value)
    {
        value = null;
        var lines = ReadLines(path);
        var (start, end) = FindSection(lines, OptionsSection);
        if (start < 0) return false;

        for (var i = start + 1; i < end; i++)
        {
            var k = KeyOfLine(lines[i]);
            if (k != null && k.Equals(key, StringComparison.Ordinal))
            {
                var raw = lines[i].Trim();
                var eq = raw.IndexOf('=');
                value = ParseValue(raw[(eq + 1)..]);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Works on the in-memory line list, so the order of calls in Apply matters only through lines
    /// already inserted by earlier calls.
    /// </summary>
    private static void SetOption(List<string> lines, string key, string? value)
    {
        var (start, end) = FindSection(lines, OptionsSection);
        var index = -1;
        if (start >= 0)
        {
            for (var i = start + 1; i < end; i++)
            {
                var k = KeyOfLine(lines[i]);
                if (k != null && k.Equals(key, StringComparison.Ordinal)) { index = i; break; }
            }
        }

        if (string.IsNullOrEmpty(value))
        {
            if (index >= 0) lines.RemoveAt(index);
            return;
        }

        // Every written value is wrapped in single quotes, with any single quote taken out by
        // EscapeLiteral.
        var assignment = key + " = '" + EscapeLiteral(value) + "'";
        if (index >= 0)
        {
            if (!lines[index].Equals(assignment, StringComparison.Ordinal))
                lines[index] = assignment;
            return;
        }

        if (start < 0)
        {
            // A blank line separates the new section from whatever text came before it.
            if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1]))
                lines.Add(string.Empty);
            lines.Add("[" + OptionsSection + "]");
            lines.Add(assignment);
            return;
        }

        // New keys go above trailing blank lines. For example, with the header at 0, "a = 'x'" at
        // 1, a blank at 2 and another header at 3, end is 3, insertAt steps back to 2, and the
        // blank line stays before the next header.
        var insertAt = end;
        while (insertAt - 1 > start && string.IsNullOrWhiteSpace(lines[insertAt - 1]))
            insertAt--;
        lines.Insert(insertAt, assignment);
    }

    /// <summary>
    /// The header is matched case-insensitively. End is the next header of any name, or the line
    /// count. When the section is missing, start is -1.
    /// </summary>
    private static (int Start, int End) FindSection(List<string> lines, string section)
    {
        var start = -1;
        var end = lines.Count;
        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            if (!IsSectionHeader(trimmed)) continue;

            if (start < 0)
            {
                if (trimmed.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase))
                    start = i;
            }
            else
            {
                end = i;
                break;
            }
        }
        return (start, end);
    }

    private static bool IsSectionHeader(string trimmed) =>
        trimmed.StartsWith("[", StringComparison.Ordinal) &&
        trimmed.EndsWith("]", StringComparison.Ordinal);

    /// <summary>
    /// Blank lines, lines starting with '#', and lines with no '=' or nothing before it have no
    /// key, so headers are never treated as keys. Quotes around a key are stripped.
    /// </summary>
    private static string? KeyOfLine(string raw)
    {
        var t = raw.Trim();
        if (t.Length == 0 || t.StartsWith("#", StringComparison.Ordinal)) return null;
        var eq = t.IndexOf('=');
        if (eq <= 0) return null;
        return t[..eq].Trim().Trim('"', '\'');
    }

    /// <summary>
    /// A quoted value ends at the next matching quote, or runs to the end of the line if there is
    /// none. An unquoted value is cut at the first '#'.
    /// </summary>
    private static string ParseValue(string rhs)
    {
        var t = rhs.Trim();
        if (t.Length == 0) return string.Empty;

        var q = t[0];
        if (q == '\'' || q == '"')
        {
            var close = t.IndexOf(q, 1);
            return close > 0 ? t[1..close] : t[1..];
        }

        var hash = t.IndexOf('#');
        if (hash >= 0) t = t[..hash];
        return t.Trim();
    }

    private static string EscapeLiteral(string value) =>
        value.Replace("'", string.Empty, StringComparison.Ordinal);

    private static bool SameContent(List<string> a, List<string> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
        return true;
    }

    private static List<string> ReadLines(string path)
    {
        // Sharing read, write and delete lets the read proceed while another process holds the
        // file open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);

        var lines = new List<string>();
        string? line;
        while ((line = reader.ReadLine()) != null)
            lines.Add(line);
        return lines;
    }

    /// <summary>
    /// Lines are joined with LF and written as UTF-8 without a BOM. Exceptions from writing or
    /// replacing reach the caller. The finally block removes a leftover temporary file and ignores
    /// any error in doing so.
    /// </summary>
    private static void WriteAtomic(string path, List<string> lines)
    {
        var temp = path + ".eltevex-tmp";
        var encoding = new UTF8Encoding(false);
        try
        {
            File.WriteAllText(temp, string.Join("\n", lines) + "\n", encoding);
            if (File.Exists(path))
                File.Replace(temp, path, destinationBackupFileName: null);
            else
                File.Move(temp, path, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }
}
