/*
 * Checks how RegistrationCheck.Wait reads the service log to decide a registration state. Each
 * test makes a new temporary folder the current directory, so the log path under
 * RustDeskLocator.ServiceLogDirectory resolves inside it. Lines are appended one at a time, as a
 * running service would write them.
 */
using Xunit;

namespace ELTEVEX.RemoteSupport.Tests;

/// <summary>Off Windows the service log directory lies under the current directory.</summary>
public sealed class RegistrationCheckTests : IDisposable
{
    private readonly string _previous = Directory.GetCurrentDirectory();
    private readonly string _machine = Directory.CreateTempSubdirectory("eltevex-reg-").FullName;
    private string LogFile => Path.Combine(_machine, RustDeskLocator.ServiceLogDirectory, "server.log");

    public RegistrationCheckTests() => Directory.SetCurrentDirectory(_machine);

    public void Dispose()
    {
        // The previous directory is restored before deletion so later tests do not run inside a
        // removed folder.
        Directory.SetCurrentDirectory(_previous);
        Directory.Delete(_machine, recursive: true);
    }

    private void Append(string line)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
        File.AppendAllText(LogFile, line + "\n");
    }

    [Fact]
    public void NoLogIsUnknown()
    {
        Assert.Equal("unknown", RegistrationCheck.Wait(TimeSpan.Zero, serviceRestarted: false).State);
        Assert.Equal("unknown", RegistrationCheck.Wait(TimeSpan.Zero, serviceRestarted: true).State);
    }

    [Fact]
    public void WithoutRestartTheLastRegistrationLineDecides()
    {
        Append("INFO registered with rendezvous server a.example");
        Append("ERROR failed to register: timeout");
        var r = RegistrationCheck.Wait(TimeSpan.Zero, serviceRestarted: false);
        Assert.Equal("unconfirmed", r.State);
        Assert.Contains("timeout", r.Detail);
        Assert.False(r.IdChanged);

        // Because UUID_MISMATCH is logged, IdChanged is reported even though the registration line
        // after it decides the state.
        Append("WARN UUID_MISMATCH");
        Append("INFO registered with rendezvous server a.example");
        r = RegistrationCheck.Wait(TimeSpan.Zero, serviceRestarted: false);
        Assert.Equal("confirmed", r.State);
        Assert.True(r.IdChanged);
    }

    [Fact]
    public async Task AfterRestartOnlyNewLinesCount()
    {
        Append("INFO registered with rendezvous server a.example");
        // With serviceRestarted set, the line already in the log is ignored, so the state stays
        // unconfirmed after 100 ms.
        var r = RegistrationCheck.Wait(TimeSpan.FromMilliseconds(100), serviceRestarted: true);
        Assert.Equal("unconfirmed", r.State);

        // The line arrives after 500 ms, well inside the 20 s limit, and it is written only after
        // the first Wait has returned.
        var writer = Task.Run(async () =>
        {
            await Task.Delay(500);
            Append("INFO registered with rendezvous server a.example");
        });
        r = RegistrationCheck.Wait(TimeSpan.FromSeconds(20), serviceRestarted: true);
        await writer;
        Assert.Equal("confirmed", r.State);
    }
}
