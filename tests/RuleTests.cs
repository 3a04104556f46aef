/*
 * xUnit tests for the config rewriter, the service-path parser, the backup restore, the support-id
 * query and format, and the service wait. Fixtures that need files create a fresh temp
 * subdirectory in a field initializer and delete it in Dispose. Because xUnit builds a new
 * instance for each test, no test sees another test's files. The SupportId and service tests run
 * shell scripts and set Unix file modes, so they need a Unix-like host.
 */
using Xunit;

namespace ELTEVEX.RemoteSupport.Tests;

public sealed class RustDeskConfigFileTests : IDisposable
{
    /// <summary>
    /// Only the folder is created here, so each test starts with the config file absent.
    /// </summary>
    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory("eltevex-cfg-").FullName, "RustDesk2.toml");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_path)!, recursive: true);

    [Fact]
    public void MissingSectionIsAddedAndOtherSectionsKept()
    {
        File.WriteAllText(_path, "rendezvous_server = 'x'\n[other]\na = 1\n");
        // Apply returns false here even though it rewrote the file. Across these tests it returns
        // true only in the case where it created a missing file, while changed reports whether an
        // existing file was rewritten.
        Assert.False(RustDeskConfigFile.Apply(_path, createIfMissing: true, out bool changed));
        Assert.True(changed);
        Assert.True(RustDeskConfigFile.Verify(_path).Ok);
        // StartsWith proves the existing text is kept byte for byte and the new [options] section
        // is appended after one blank line.
        Assert.StartsWith("rendezvous_server = 'x'\n[other]\na = 1\n\n[options]\n", File.ReadAllText(_path));
    }

    [Fact]
    public void QuotedKeysAreReplacedAndEmptyApiServerRemoved()
    {
        // Covers the double-quoted key form and a non-empty api-server value. The absence of "old"
        // afterwards shows both were replaced or removed.
        File.WriteAllText(_path, "[options]\n\"custom-rendezvous-server\" = 'old'\napi-server = 'https://old'\n");
        RustDeskConfigFile.Apply(_path, createIfMissing: false, out _);
        string text = File.ReadAllText(_path);
        Assert.DoesNotContain("old", text);
        Assert.DoesNotContain("api-server", text);
        Assert.True(RustDeskConfigFile.Verify(_path).Ok);

        // An empty api-server value also satisfies the empty expected value.
        File.AppendAllText(_path, "api-server = ''\n");
        Assert.True(RustDeskConfigFile.Verify(_path).Ok);
    }

    [Fact]
    public void NothingIsWrittenWhenAlreadyRightOrMissingUserFile()
    {
        Assert.False(RustDeskConfigFile.Apply(_path, createIfMissing: false, out bool changed));
        // Without createIfMissing, a missing file stays missing and nothing is reported as
        // changed.
        Assert.False(changed || File.Exists(_path));

        Assert.True(RustDeskConfigFile.Apply(_path, createIfMissing: true, out changed));
        var written = File.GetLastWriteTimeUtc(_path);
        // The pause lets any rewrite produce a later timestamp, so equal times at the end prove
        // the second Apply left the file untouched.
        Thread.Sleep(20);
        Assert.False(RustDeskConfigFile.Apply(_path, createIfMissing: true, out changed));
        Assert.False(changed);
        Assert.Equal(written, File.GetLastWriteTimeUtc(_path));
    }
}

public class RustDeskLocatorTests
{
    /// <summary>
    /// The cases show the outcomes. A quoted path keeps only the quoted text. A \??\ prefix is
    /// stripped and the trailing argument dropped. An unclosed quote gives null. An unquoted path
    /// without that prefix comes back whole, arguments included.
    /// </summary>
    [Theory]
    [InlineData("\"/pf/RustDesk/rustdesk.exe\" --service", "/pf/RustDesk/rustdesk.exe")]
    [InlineData(@"\??\C:\RustDesk\rustdesk.exe --service", @"C:\RustDesk\rustdesk.exe")]
    [InlineData("\"/pf/RustDesk/rustdesk.exe --service", null)]
    [InlineData("/opt/rustdesk --service", "/opt/rustdesk --service")]
    public void ExtractExecutable(string imagePath, string? expected) =>
        Assert.Equal(expected, RustDeskLocator.ExtractExecutable(imagePath));
}

public sealed class BackupTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("eltevex-bak-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void RestoreAllRemovesCreatedFilesAndRestoresCopies()
    {
        string copied = Path.Combine(_dir, "a.toml"), created = Path.Combine(_dir, "b.toml");
        File.WriteAllText(copied, "before");
        var backup = new Backup();
        // Add must run before the overwrite so the saved copy holds "before".
        backup.Add(copied);
        File.WriteAllText(copied, "after");
        File.WriteAllText(created, "new");
        // A file marked as created has no copy, so RestoreAll deletes it instead of restoring it.
        backup.MarkCreated(created);

        Assert.True(backup.RestoreAll());
        Assert.Equal("before", File.ReadAllText(copied));
        Assert.False(File.Exists(created));
    }
}

public sealed class SupportIdTests : IDisposable
{
    private readonly string _exe = Path.Combine(Directory.CreateTempSubdirectory("eltevex-id-").FullName, "rustdesk.exe");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_exe)!, recursive: true);

    private SupportId.Result Query(string output)
    {
        // The C# "\\n" reaches the script as a literal backslash-n, which printf turns into a
        // newline. The output sits inside single quotes, so it must not contain one.
        File.WriteAllText(_exe, $"#!/bin/sh\nprintf '{output}'\n");
        File.SetUnixFileMode(_exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return SupportId.QueryLive(_exe);
    }

    [Fact]
    public void NumericLineWinsAndOtherIdIsTheFallback()
    {
        // A purely numeric line is chosen even when it comes after other lines. Without one,
        // abc_def is taken, with its \r\n ending handled. A line like "no id: see log" gives no
        // id.
        Assert.Equal("123456789", Query("starting up...\\nabc_def\\n123456789\\n").Id);
        Assert.Equal("abc_def", Query("abc_def\\r\\nx\\n").Id);
        Assert.Null(Query("no id: see log\\n").Id);
    }

    /// <summary>
    /// Nine digits split into three groups of three, seven into 3, 3 and 1, while six digits or a
    /// non-numeric id come back unchanged.
    /// </summary>
    [Theory]
    [InlineData("123456789", "123 456 789")]
    [InlineData("1234567", "123 456 7")]
    [InlineData("123456", "123456")]
    [InlineData("abc_defgh", "abc_defgh")]
    public void Format(string id, string shown) => Assert.Equal(shown, SupportId.Format(id));
}

public class RustDeskServiceTests
{
    [Fact]
    public void WaitForServiceAcceptsOnlyTheFinalForm()
    {
        using var pc = new StandInMachine();
        pc.InstallClient();
        string image = Path.Combine(pc.ServiceKey, "ImagePath");
        // The ImagePath file stands for the registry value. With --import-config arguments,
        // WaitForService returns null when the 3-second wait ends, and only the --service form
        // yields the service name.
        File.WriteAllText(image, $"\"{pc.ClientExe}\" --import-config \"x.toml\"");
        Assert.Null(RustDeskService.WaitForService(pc.ClientExe, TimeSpan.FromSeconds(3)));

        File.WriteAllText(image, $"\"{pc.ClientExe}\" --service");
        Assert.Equal("RustDesk", RustDeskService.WaitForService(pc.ClientExe, TimeSpan.FromSeconds(15)));
    }
}
