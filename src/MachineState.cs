/*
 * Stores and reads string values under a fixed key in HKEY_LOCAL_MACHINE. Read returns null for a
 * missing key or value, a non-string value or any error. Write creates the key when needed, and on
 * failure logs a warning and returns false.
 */
using System;
using Microsoft.Win32;

namespace ELTEVEX.RemoteSupport;

/// <summary>
/// Small machine-wide state recorded by the configuration run.
/// </summary>
internal static class MachineState
{
    private const string RegistryPath = ProductInfo.RegistryKeyPath;

    public static string? Read(string valueName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryPath);
            return key?.GetValue(valueName) as string;
        }
        catch
        {
            return null;
        }
    }

    public static bool Write(string valueName, string value)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegistryPath, writable: true);
            key.SetValue(valueName, value, RegistryValueKind.String);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Registry write {valueName} failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Falls back to a default instruction when the value is missing, empty or whitespace.
    /// </summary>
    public static string SupportContact()
    {
        string? s = Read(ProductInfo.RegSupportContact);
        return string.IsNullOrWhiteSpace(s) ? ProductInfo.DefaultSupportContact : s;
    }
}
