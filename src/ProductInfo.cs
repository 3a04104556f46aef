/*
 * Defines the process exit codes and fixed product settings. These include server endpoints,
 * approval mode, ports, the bundled client version and file name, and the registry key and value
 * names used to persist machine state.
 */
namespace ELTEVEX.RemoteSupport;

/// <summary>
/// Each value is fixed explicitly because it is the process result seen by whatever launched the
/// program, so renumbering a member changes what callers observe.
/// </summary>
internal enum ExitCode
{
    Success = 0,
    NotAdministrator = 2,
    RustDeskAssetMissing = 3,
    RustDeskAssetHashFailure = 4,
    RustDeskInstallFailure = 5,
    ServiceInstallFailure = 6,
    ServiceStartOrRestartFailure = 7,
    ActiveRemoteSessionRefusal = 8,
    ConfigurationFailure = 9,
    VerificationFailure = 10,
    RustDeskNotInstalled = 11,
    InvalidArguments = 12,
    ElevationDeclined = 13,
    RegistrationNotConfirmed = 14,
    UnexpectedError = 20
}

internal static class ProductInfo
{
    public const string ProductName = "ELTEVEX Remote Support";
    public const string Publisher = "ELTEVEX College";
    public const string Version = "3.0.0-rc4";

    public const string IdServer = "support.helpdesk.example";
    /// <summary>
    /// SessionProbe resolves RelayServer to recognise relay connections, so changing this host
    /// changes session detection.
    /// </summary>
    public const string RelayServer = "support.helpdesk.example";
    public const string ApiServer = "";
    public const string PublicKey = "<server-public-key>";
    public const string ApproveMode = "click";

    // hbbs's own registration port and the relay's. Probe logic references these too, so
    // they are defined once rather than re-derived ad hoc at each use site.
    public const int HbbsTcpPort = 21116;
    public const int RelayTcpPort = 21117;

    public const string BaselineRustDeskVersion = "1.4.9";
    /// <summary>
    /// The file name embeds the same version as BaselineRustDeskVersion, so the two must change
    /// together.
    /// </summary>
    public const string RustDeskAssetFileName = "rustdesk-1.4.9-x86_64.exe";

    public const string RegistryKeyPath = @"SOFTWARE\ELTEVEX\RemoteSupport";

    /// <summary>
    /// These are value names under RegistryKeyPath. SupportId and SupportIdUpdatedUtc are written
    /// together by SupportId.Cache.
    /// </summary>
    public const string RegSupportId = "SupportId";
    public const string RegSupportIdUpdatedUtc = "SupportIdUpdatedUtc";
    public const string RegConfiguredVersion = "ConfiguredVersion";
    public const string RegConfiguredUtc = "ConfiguredUtc";
    public const string RegLastExitCode = "LastExitCode";
    public const string RegLastRunUtc = "LastRunUtc";
    public const string RegSupportContact = "SupportContact";
    public const string RegRustDeskInstalledByEltevex = "RustDeskInstalledByEltevex";
    public const string RegRegistrationState = "RegistrationState";
    public const string RegRegistrationDetail = "RegistrationDetail";
    public const string RegRegistrationUtc = "RegistrationUtc";
    public const string RegInstallDir = "InstallDir";

    public const string DefaultSupportContact = "Contact ELTEVEX IT Support and quote this ID.";
    public const string ApprovedAssetHashMetadataKey = "ApprovedRustDeskSha256";
}
