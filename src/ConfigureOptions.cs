namespace ELTEVEX.RemoteSupport;

internal sealed class ConfigureOptions
{
    public bool Force { get; set; }

    public bool Unattended { get; set; }

    public bool NoInstallClient { get; set; }

    public bool NoServiceInstall { get; set; }

    public bool FromInstaller { get; set; }

    public bool AllowClientReplace { get; set; }

    public string? AssetsDirectory { get; set; }
}
