/*
 * Entry point. 'configure [options]' runs one configuration pass and records its exit code;
 * no arguments or 'show-id' prints this PC's Support ID. The whole command line is checked before
 * anything runs, and a bad one prints the usage and exits with InvalidArguments.
 */
namespace ELTEVEX.RemoteSupport;

internal static class Program
{
    private const string Usage = """
        Usage:
          ELTEVEX.RemoteSupport [show-id]
          ELTEVEX.RemoteSupport configure [--force] [--unattended] [--no-install-client]
                                [--no-service-install] [--from-installer] [--allow-client-replace]
                                [--assets-dir DIR]
        """;

    public static int Main(string[] args)
    {
        if (args is [] or ["show-id"])
        {
            return ShowId();
        }
        if (args[0] == "configure" && ParseOptions(args[1..]) is { } options)
        {
            return Configure(options, args);
        }
        Console.Error.WriteLine(Usage);
        return (int)ExitCode.InvalidArguments;
    }

    /// <summary>Null when an option is unknown or --assets-dir has no folder.</summary>
    internal static ConfigureOptions? ParseOptions(string[] args)
    {
        var o = new ConfigureOptions();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--force": o.Force = true; break;
                case "--unattended": o.Unattended = true; break;
                case "--no-install-client": o.NoInstallClient = true; break;
                case "--no-service-install": o.NoServiceInstall = true; break;
                case "--from-installer": o.FromInstaller = true; break;
                case "--allow-client-replace": o.AllowClientReplace = true; break;
                case "--assets-dir" when i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal):
                    // Made absolute here: the elevated copy runs in the program's folder. Without a
                    // trailing separator, a quoted folder ends with no backslash before its quote.
                    o.AssetsDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[++i], Environment.CurrentDirectory));
                    break;
                default: return null;
            }
        }
        return o;
    }

    private static int Configure(ConfigureOptions options, string[] args)
    {
        Log.Start("configure", consoleAvailable: !options.Unattended);
        // An unattended run cannot answer an elevation prompt, so it goes on and Run refuses it.
        if (!options.Unattended && !Elevation.IsAdministrator())
        {
            Log.Info("Not running as administrator; relaunching elevated...");
            return Elevation.RelaunchElevatedAndWait(string.Join(" ", args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a)));
        }

        ExitCode code;
        try
        {
            code = new Configurator(options).Run();
        }
        catch (Exception ex)
        {
            Log.Exception("Unexpected error", ex);
            code = ExitCode.UnexpectedError;
        }
        MachineState.Write(ProductInfo.RegLastExitCode, ((int)code).ToString());
        MachineState.Write(ProductInfo.RegLastRunUtc, DateTime.UtcNow.ToString("O"));
        Log.Info($"Exit code {(int)code}: {ExitCodeText.Describe(code)}");
        return (int)code;
    }

    /// <summary>
    /// The live ID is preferred and cached; when the client cannot answer, the last cached one is
    /// shown.
    /// </summary>
    private static int ShowId()
    {
        string? id = null;
        string? exe = RustDeskLocator.FindExecutable();
        if (exe != null)
        {
            id = SupportId.QueryLive(exe).Id;
            if (id != null)
            {
                SupportId.Cache(id);
            }
        }
        id ??= SupportId.Cached();
        Console.WriteLine($"Support ID: {(id != null ? SupportId.Format(id) : "(not yet available)")}");
        Console.WriteLine(MachineState.SupportContact());
        return (int)ExitCode.Success;
    }
}
