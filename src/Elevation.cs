/*
 * Reports whether the current Windows identity holds the built-in Administrators role and gives
 * its name. It can also relaunch this executable through the 'runas' verb, blocking until the
 * elevated copy exits and returning that copy's exit code.
 */
using System;
using System.Security.Principal;

namespace ELTEVEX.RemoteSupport;

internal static class Elevation
{
    /// <summary>
    /// Any failure to read the identity is reported as not administrator.
    /// </summary>
    public static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    public static string CurrentUserName()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.Name;
        }
        catch
        {
            return "(unknown)";
        }
    }

    /// <summary>
    /// Starts this same executable elevated and waits. Returns the elevated
    /// process's exit code.
    /// </summary>
    public static int RelaunchElevatedAndWait(string arguments)
    {
        // Returns UnexpectedError without starting anything when the process path is unavailable.
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            return (int)ExitCode.UnexpectedError;
        }
        var startInfo = new System.Diagnostics.ProcessStartInfo(exe, arguments)
        {
            UseShellExecute = true,     // required for the 'runas' verb
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory,
        };
        try
        {
            using var process = System.Diagnostics.Process.Start(startInfo);
            // With shell execute, Process.Start can return null instead of a process, which is
            // also reported as UnexpectedError.
            if (process == null)
            {
                return (int)ExitCode.UnexpectedError;
            }
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Elevation declined by the operator.
            return (int)ExitCode.ElevationDeclined;
        }
        catch (Exception)
        {
            return (int)ExitCode.ElevationDeclined;
        }
    }
}
