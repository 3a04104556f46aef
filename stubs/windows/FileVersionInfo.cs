/*
 * Stand-in for Windows file version resources, compiled only when the build is not on Windows:
 * the version is the text after a 'FileVersion=' line in the file, as the client stand-ins carry.
 */
namespace System.Diagnostics;

internal sealed class FileVersionInfo
{
    private const string Prefix = "FileVersion=";

    public string? FileVersion { get; private init; }

    public string? ProductVersion => FileVersion;

    public static FileVersionInfo GetVersionInfo(string fileName) => new()
    {
        FileVersion = File.ReadLines(fileName).FirstOrDefault(l => l.StartsWith(Prefix, StringComparison.Ordinal))?[Prefix.Length..].Trim(),
    };
}
