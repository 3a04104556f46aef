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

    [Fact]
    public void RelativeAssetsFolderIsMadeAbsoluteForTheElevatedCopy()
    {
        // The elevated copy starts in the program's folder, so it must be handed an absolute path.
        var options = Program.ParseOptions(["--assets-dir", "assets/"]);
        Assert.Equal(Path.Combine(Environment.CurrentDirectory, "assets"), options?.AssetsDirectory);
    }
}
