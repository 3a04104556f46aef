/*
 * Maps each ExitCode value to a one-line English explanation; a value with no arm, such as an
 * out-of-range cast, yields the 'Unknown exit code.' text.
 */
namespace ELTEVEX.RemoteSupport;

internal static class ExitCodeText
{
    /// <summary>
    /// The ConfigurationFailure and VerificationFailure texts both say rolled back, matching the
    /// restore that Run performs before returning either code.
    /// </summary>
    public static string Describe(ExitCode code) => code switch
    {
        ExitCode.Success => "Configured and verified.",
        ExitCode.NotAdministrator => "Administrator rights are required.",
        ExitCode.RustDeskAssetMissing => "RustDesk is not installed and the approved RustDesk installer asset was not found.",
        ExitCode.RustDeskAssetHashFailure => "The RustDesk installer asset failed SHA-256 verification and was NOT executed.",
        ExitCode.RustDeskInstallFailure => "The RustDesk installer ran but RustDesk did not appear.",
        ExitCode.ServiceInstallFailure => "The RustDesk Windows service is missing and could not be created.",
        ExitCode.ServiceStartOrRestartFailure => "The RustDesk service would not stop or start.",
        ExitCode.ActiveRemoteSessionRefusal => "A possible active remote-support session was detected; the disruptive step was refused.",
        ExitCode.ConfigurationFailure => "Writing the RustDesk configuration failed (rolled back).",
        ExitCode.VerificationFailure => "The configuration could not be verified (rolled back).",
        ExitCode.RustDeskNotInstalled => "RustDesk is not installed and installation was not permitted.",
        ExitCode.InvalidArguments => "Invalid command-line arguments.",
        ExitCode.ElevationDeclined => "Elevation was declined or failed.",
        ExitCode.RegistrationNotConfirmed => "Configured correctly, but this PC was not seen registering with the ELTEVEX server.",
        ExitCode.UnexpectedError => "Unexpected error - see the log.",
        _ => "Unknown exit code.",
    };
}
