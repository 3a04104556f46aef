using Xunit;

// Several tests change the current directory or the environment, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELTEVEX.RemoteSupport.Tests;

public class ProgramTests
{
    [Theory]
    [InlineData("configure", "--bogus")]
    [InlineData("configure", "--assets-dir")]
    [InlineData("install")]
    [InlineData("show-id", "--force")]
    public void BadCommandLineGivesUsageAndInvalidArguments(params string[] args)
    {
        Assert.Equal((int)ExitCode.InvalidArguments, Program.Main(args));
    }
}
