/*
 * Exercises ProcessRunner.Run against real POSIX tools, covering the exit code and both captured
 * streams, a timeout that stops the wait, and a start failure that still comes back as a result.
 */
using Xunit;

namespace ELTEVEX.RemoteSupport.Tests;

public class ProcessRunnerTests
{
    [Fact]
    public void ReportsExitCodeAndBothStreams()
    {
        // The script writes one line to each stream and exits 3, so StdOut holds only the stdout
        // line while Output holds both.
        var r = ProcessRunner.Run("/bin/sh", "-c \"echo out; echo err >&2; exit 3\"", TimeSpan.FromSeconds(20), null);
        Assert.Equal(3, r.ExitCode);
        Assert.False(r.TimedOut);
        Assert.Equal("out", r.StdOut.Trim());
        Assert.Contains("out", r.Output);
        Assert.Contains("err", r.Output);
    }

    [Fact]
    public void StopsWaitingAtTimeout()
    {
        var started = DateTime.UtcNow;
        var r = ProcessRunner.Run("/bin/sleep", "10", TimeSpan.FromMilliseconds(300), null);
        Assert.True(r.TimedOut);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void MissingFileGivesFailedResultWithReason()
    {
        var r = ProcessRunner.Run("/nonexistent/tool.exe", "", TimeSpan.FromSeconds(5), null);
        Assert.NotEqual(0, r.ExitCode);
        Assert.Contains("could not start", r.Output);
    }
}
