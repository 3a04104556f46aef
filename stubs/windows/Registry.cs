/*
 * Stand-in for the Windows registry, compiled only when the build is not on Windows.
 * HKEY_LOCAL_MACHINE is the folder registry/HKLM under the current directory, which is the
 * stand-in machine; a key is a folder and each string value a plain-text file, so the shell
 * stand-ins read and write the same store.
 */
namespace Microsoft.Win32;

internal enum RegistryValueKind { String }

internal enum RegistryValueOptions { None, DoNotExpandEnvironmentNames }

internal static class Registry
{
    public static RegistryKey LocalMachine => new(Path.GetFullPath(Path.Combine("registry", "HKLM")));
}

internal sealed class RegistryKey(string folder) : IDisposable
{
    private string Sub(string name) => Path.Combine(folder, name.Replace('\\', '/'));

    public RegistryKey? OpenSubKey(string name) => Directory.Exists(Sub(name)) ? new RegistryKey(Sub(name)) : null;

    public RegistryKey CreateSubKey(string name, bool writable) => new(Directory.CreateDirectory(Sub(name)).FullName);

    public object? GetValue(string name, object? defaultValue = null, RegistryValueOptions options = RegistryValueOptions.None)
    {
        string file = Path.Combine(folder, name);
        return File.Exists(file) ? File.ReadAllText(file).TrimEnd('\n') : defaultValue;
    }

    public void SetValue(string name, object value, RegistryValueKind kind) =>
        File.WriteAllText(Path.Combine(folder, name), value.ToString());

    public void Dispose()
    {
    }
}
