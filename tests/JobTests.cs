using System.Diagnostics;
using Xunit;

namespace ELTEVEX.RemoteSupport.Tests;

/// <summary>Each job from the program's start, on a new stand-in machine.</summary>
public class JobTests
{
    [Fact]
    public void InstallsClientRegistersServiceAndWritesConfig()
    {
        using var pc = new StandInMachine();
        Assert.Equal(0, pc.Configure());

        Assert.True(File.Exists(pc.ClientExe));
        Assert.EndsWith("--service", File.ReadAllText(Path.Combine(pc.ServiceKey, "ImagePath")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(pc.ServiceKey, "Start")));
        Assert.True(RustDeskConfigFile.TryGetOption(pc.ServiceConfig, "custom-rendezvous-server", out var id) && id == ProductInfo.IdServer);
        Assert.True(RustDeskConfigFile.TryGetOption(pc.ServiceConfig, "relay-server", out var relay) && relay == ProductInfo.RelayServer);
        Assert.True(RustDeskConfigFile.TryGetOption(pc.ServiceConfig, "key", out var key) && key == ProductInfo.PublicKey);
        Assert.True(RustDeskConfigFile.TryGetOption(pc.ServiceConfig, "approve-mode", out var mode) && mode == ProductInfo.ApproveMode);
        Assert.Equal(File.ReadAllText(Path.Combine(pc.Root, "rustdesk-id")).Trim(), pc.State(ProductInfo.RegSupportId));
        Assert.Equal("confirmed", pc.State(ProductInfo.RegRegistrationState));
        Assert.Equal("0", pc.State(ProductInfo.RegLastExitCode));
    }

    [Fact]
    public void AlreadyCorrectMachineIsLeftAlone()
    {
        using var pc = new StandInMachine();
        Assert.Equal(0, pc.Configure());
        string config = File.ReadAllText(pc.ServiceConfig);
        var written = File.GetLastWriteTimeUtc(pc.ServiceConfig);
        string run = File.ReadAllText(pc.ServiceRun);

        Assert.Equal(0, pc.Configure());
        Assert.Equal(config, File.ReadAllText(pc.ServiceConfig));
        Assert.Equal(written, File.GetLastWriteTimeUtc(pc.ServiceConfig));
        Assert.Equal(run, File.ReadAllText(pc.ServiceRun));
    }

    [Fact]
    public void OnlyDriftedUserConfigIsRewrittenWithoutRestart()
    {
        using var pc = new StandInMachine();
        Assert.Equal(0, pc.Configure());
        Directory.CreateDirectory(Path.GetDirectoryName(pc.UserConfig)!);
        File.WriteAllText(pc.UserConfig, "[options]\ncustom-rendezvous-server = 'old.example'\n");
        string run = File.ReadAllText(pc.ServiceRun);

        Assert.Equal(0, pc.Configure());
        Assert.True(RustDeskConfigFile.Verify(pc.UserConfig).Ok);
        Assert.Equal(run, File.ReadAllText(pc.ServiceRun));
    }

    [Fact]
    public void LikelySessionRefusesTheRestartUnlessForced()
    {
        using var pc = new StandInMachine();
        Assert.Equal(0, pc.Configure());
        string drifted = File.ReadAllText(pc.ServiceConfig).Replace($"'{ProductInfo.IdServer}'", "'old.example'");
        File.WriteAllText(pc.ServiceConfig, drifted);
        string run = File.ReadAllText(pc.ServiceRun);

        Assert.Equal(8, ConfigureInSession(pc));
        Assert.Equal(drifted, File.ReadAllText(pc.ServiceConfig));
        Assert.Equal(run, File.ReadAllText(pc.ServiceRun));

        Assert.Equal(0, ConfigureInSession(pc, "--force"));
        Assert.True(RustDeskConfigFile.Verify(pc.ServiceConfig).Ok);
    }

    /// <summary>
    /// Runs the program through stubs/run in a network namespace of its own, while a process named
    /// rustdesk holds a connection to 10.66.0.1, a peer that exists only in that namespace.
    /// </summary>
    private static int ConfigureInSession(StandInMachine pc, params string[] options)
    {
        const string session = """
            ip link set lo up && ip addr add 10.66.0.1/32 dev lo || exit 99
            exec 4< <(python3 -c '
            import socket, time
            open("/proc/self/comm", "w").write("rustdesk")
            server = socket.create_server(("10.66.0.1", 21117))
            client = socket.create_connection(("10.66.0.1", 21117))
            peer = server.accept()
            print("connected", flush=True)
            time.sleep(60)')
            read -r _ <&4
            "$@"; code=$?
            kill $!
            exit $code
            """;
        return ExitCodeOf("unshare", ["-n", "bash", "-c", session, "session", Path.Combine(StandInMachine.Stubs, "run"),
            pc.Root, "configure", "--unattended", "--assets-dir", StandInMachine.Assets, .. options]);
    }

    /// <summary>Runs a program in the test's current directory and environment.</summary>
    private static int ExitCodeOf(string file, string[] arguments)
    {
        using var process = Process.Start(file, arguments);
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void WriteFailureRollsBackWithNine()
    {
        using var pc = new StandInMachine();
        // A folder where the write's temporary file must go makes the write fail after the stop.
        Directory.CreateDirectory(pc.ServiceConfig + ".eltevex-tmp");

        Assert.Equal(9, pc.Configure());
        Assert.Equal("[options]\n", File.ReadAllText(pc.ServiceConfig));
        Assert.Contains("ROLLED BACK: write failed", StandInMachine.NewestManifest());
    }

    [Fact]
    public void DriftAfterRestartRollsBackWithTen()
    {
        using var pc = new StandInMachine();
        File.WriteAllText(Path.Combine(pc.Root, "drift"), "");

        Assert.Equal(10, pc.Configure());
        Assert.False(RustDeskConfigFile.Verify(pc.ServiceConfig).Ok);
        Assert.Contains("ROLLED BACK: configuration did not persist", StandInMachine.NewestManifest());
    }

    [Fact]
    public void InstallAndServiceRefusals()
    {
        using var pc = new StandInMachine();
        Assert.Equal(11, pc.Configure("--no-install-client"));
        Assert.Equal(3, Program.Main(["configure", "--unattended", "--assets-dir", pc.Root]));

        string altered = Path.Combine(pc.Root, "rustdesk-1.4.9-x86_64.exe");
        File.Copy(Path.Combine(StandInMachine.Assets, "rustdesk-1.4.9-x86_64.exe"), altered);
        File.AppendAllText(altered, "#\n");
        Assert.Equal(4, Program.Main(["configure", "--unattended", "--assets-dir", pc.Root]));
        Assert.False(File.Exists(pc.ClientExe));

        pc.InstallClient();
        File.WriteAllText(Path.Combine(pc.ServiceKey, "ImagePath"), $"\"{pc.ClientExe}\" --import-config \"x.toml\"");
        Assert.Equal(6, pc.Configure("--no-service-install"));
    }

    [Fact]
    public void NonAdministratorIsRefusedUnattendedAndOtherwiseRelaunched()
    {
        using var pc = new StandInMachine();
        // The program, copied where the unprivileged user can reach it wherever the tests were built.
        foreach (var name in (string[])["ELTEVEX.RemoteSupport", "ELTEVEX.RemoteSupport.dll", "ELTEVEX.RemoteSupport.runtimeconfig.json"])
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(pc.Root, name));
        }
        File.SetUnixFileMode(pc.Root, (UnixFileMode)0b111_101_101);

        Assert.Equal(2, ConfigureAsNobody(pc, "--unattended"));
        // The elevated relaunch cannot be had here, which the relaunch reports as 13.
        Assert.Equal(13, ConfigureAsNobody(pc));
    }

    private static int ConfigureAsNobody(StandInMachine pc, params string[] options) =>
        ExitCodeOf("runuser", ["-u", "nobody", "--", Path.Combine(pc.Root, "ELTEVEX.RemoteSupport"), "configure", .. options]);

    [Fact]
    public void ShowIdPrintsLiveIdThenCachedOne()
    {
        using var pc = new StandInMachine();
        pc.InstallClient();
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Program.Main(["show-id"]));
            File.Delete(pc.ClientExe);
            Assert.Equal(0, Program.Main([]));
        }
        finally
        {
            Console.SetOut(console);
        }

        string id = File.ReadAllText(Path.Combine(pc.Root, "rustdesk-id")).Trim();
        string expected = $"Support ID: {id[..3]} {id[3..6]} {id[6..]}\n{ProductInfo.DefaultSupportContact}\n";
        Assert.Equal(expected + expected, output.ToString());
    }
}
