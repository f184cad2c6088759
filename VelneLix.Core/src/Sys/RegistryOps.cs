using System.Globalization;
using Microsoft.Win32;

namespace VelneLix.Core.Sys;

/// <summary>
/// Registry reads and writes in the 64-bit view, so a tweak lands where Windows reads it whatever the
/// process bitness.
/// </summary>
public static class RegistryOps
{
    private static RegistryKey Base(Hive hive) => RegistryKey.OpenBaseKey(
        hive == Hive.HKLM ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);

    /// <summary>Exists is false (Kind Unknown, Value null) when the key or the value is missing.</summary>
    public static (bool Exists, RegistryValueKind Kind, object? Value) Read(Hive hive, string path, string name)
    {
        using var root = Base(hive);
        using var key = root.OpenSubKey(path);
        var value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return value is null ? (false, RegistryValueKind.Unknown, null) : (true, key!.GetValueKind(name), value);
    }

    /// <summary>Creates the key when missing. A DWORD is stored from its 32 bits, so uint.MaxValue is written as -1.</summary>
    public static void Write(Hive hive, string path, string name, RegistryValueKind kind, object value)
    {
        using var root = Base(hive);
        using var key = root.CreateSubKey(path, writable: true);
        key.SetValue(name, kind == RegistryValueKind.DWord ? unchecked((int)ToU32(value)) : value, kind);
    }

    /// <summary>A missing key or value is already deleted.</summary>
    public static void Delete(Hive hive, string path, string name)
    {
        using var root = Base(hive);
        using var key = root.OpenSubKey(path, writable: true);
        key?.DeleteValue(name, throwOnMissingValue: false);
    }

    /// <summary>Empty for a missing key.</summary>
    public static string[] SubKeys(Hive hive, string path)
    {
        using var root = Base(hive);
        using var key = root.OpenSubKey(path);
        return key?.GetSubKeyNames() ?? [];
    }

    /// <summary>
    /// Whether the live value is the wanted one, of the same kind. DWORDs compare as uint, so a stored -1
    /// meets uint.MaxValue.
    /// </summary>
    public static bool Matches(RegistryEdit e)
    {
        var (exists, kind, value) = Read(e.Hive, e.Path, e.Name);
        return exists && kind == e.Kind && (kind == RegistryValueKind.DWord
            ? ToU32(value) == ToU32(e.Value)
            : Convert.ToString(value, CultureInfo.InvariantCulture) == Convert.ToString(e.Value, CultureInfo.InvariantCulture));
    }

    /// <summary>The 32 bits of a DWORD however it is held (int, uint, long or text): -1 becomes uint.MaxValue.</summary>
    public static uint ToU32(object? v) => unchecked((uint)Convert.ToInt64(v, CultureInfo.InvariantCulture));
}
