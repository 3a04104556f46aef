/*
 * Stand-in for the Windows user identity, compiled only when the build is not on Windows: the
 * current user is the Unix user, and an administrator when that user is root.
 */
namespace System.Security.Principal;

internal enum WindowsBuiltInRole { Administrator = 544 }

internal sealed class WindowsIdentity : IDisposable
{
    public string Name { get; } = Environment.UserName;

    public static WindowsIdentity GetCurrent() => new();

    public void Dispose()
    {
    }
}

internal sealed class WindowsPrincipal(WindowsIdentity identity)
{
    public bool IsInRole(WindowsBuiltInRole role) =>
        role == WindowsBuiltInRole.Administrator && identity.Name == "root";
}
