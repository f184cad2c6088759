/*
 * Tests the registry backup that RegSet changes feed. Each change records the value's first
 * original as one line in a tab-separated file, and Tweaks.RestoreReg puts it back from those
 * entries. Tests then read the registry directly to check the kind and data that came back, and
 * AutoStart's Run entry is checked the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using VelneLix;
using Xunit;

// Registry and backup rules; run inside the stand-in environment (stubs/env.sh).
// Each test gets its own backup file and an empty test key. The classes that share the static
// Backup.OverridePath (and Live) are in one collection, so they never run in parallel.
public abstract class BackupFixture : IDisposable
{
    internal const string K = @"HKCU\Software\VelneLixTest";
    protected readonly string dir = Path.Combine(Path.GetTempPath(), "velnelix-test-" + Guid.NewGuid().ToString("N"));

    protected BackupFixture()
    {
        Directory.CreateDirectory(dir);
        Backup.OverridePath = Path.Combine(dir, "backup.tsv");
        // The false argument lets the delete pass when the key does not exist yet.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\VelneLixTest", false);
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\VelneLixTest", false);
        Backup.OverridePath = null;
        Directory.Delete(dir, true);
    }

    internal static object Get(string path, string name)
    {
        object v; RegistryValueKind k;
        // Null means the value is missing, which tests use to prove a restore deleted it.
        return Reg.TryGet(path, name, out v, out k) ? v : null;
    }
}

[Collection("Backup")]
public class BackupTests : BackupFixture
{
    static object Get(string name) { return Get(K, name); }

    static void RestoreEntries() { foreach (var e in Backup.Entries()) Tweaks.RestoreReg(e); }

    [Fact]
    public void SecondChange_KeepsFirstOriginal()
    {
        // Starting from 5, two changes in a row leave one entry whose original is 5, so the
        // restore returns 5, not 1.
        using (var k = Reg.Open(K, true)) k.SetValue("A", 5, RegistryValueKind.DWord);
        RegSet.D(K, "A", 1).Apply();
        RegSet.D(K, "A", 2).Apply();
        Assert.Equal(1, Backup.Count);
        Assert.True(RegSet.D(K, "A", 2).IsCurrent());
        RestoreEntries();
        Assert.Equal(5, Get("A"));
    }

    public static IEnumerable<object[]> Values()
    {
        // Values hold tabs, backslashes and line breaks inside strings, a trailing backslash, an
        // unexpanded environment variable, and large or negative DWord and QWord numbers. The line
        // format must escape or encode each of these without loss.
        yield return new object[] { "a\tb\\n\r\nz", RegistryValueKind.String };
        yield return new object[] { "ends with \\", RegistryValueKind.String };
        yield return new object[] { "%TEMP%\\x", RegistryValueKind.ExpandString };
        yield return new object[] { new[] { "one", "t\two" }, RegistryValueKind.MultiString };
        yield return new object[] { new byte[] { 0, 9, 10, 13, 92, 255 }, RegistryValueKind.Binary };
        yield return new object[] { -1, RegistryValueKind.DWord };
        yield return new object[] { 1L << 40, RegistryValueKind.QWord };
    }

    // The original goes through the tab-separated file and comes back with its kind and data.
    [Theory, MemberData(nameof(Values))]
    public void Original_RoundTripsThroughTheFile(object value, RegistryValueKind kind)
    {
        using (var k = Reg.Open(K, true)) k.SetValue("V", value, kind);
        RegSet.S(K, "V", "novo").Apply();
        Assert.Single(File.ReadAllLines(Backup.OverridePath));
        RestoreEntries();
        object v; RegistryValueKind vk;
        // DoNotExpandEnvironmentNames keeps %TEMP% literal, so the ExpandString can be compared
        // with what was stored.
        using (var k = Reg.OpenExisting(K, false)) { v = k.GetValue("V", null, RegistryValueOptions.DoNotExpandEnvironmentNames); vk = k.GetValueKind("V"); }
        Assert.Equal(kind, vk);
        Assert.Equal(value, v);
    }

    [Fact]
    public void AbsentValue_IsDeletedOnRestore()
    {
        RegSet.S(K + @"\Sub", "B", "x").Apply();
        // Field 3 of the entry is ABSENT because B did not exist before, and restoring such an
        // entry deletes the value instead of writing one.
        Assert.Equal("ABSENT", Backup.Entries().Single()[3]);
        Assert.True(RegSet.S(K + @"\Sub", "B", "x").IsCurrent());
        RestoreEntries();
        object v; RegistryValueKind vk;
        Assert.False(Reg.TryGet(K + @"\Sub", "B", out v, out vk));
    }

    [Fact]
    public void Archive_EmptiesTheBackup_SoALaterRestoreFindsNothing()
    {
        using (var k = Reg.Open(K, true)) k.SetValue("A", 5, RegistryValueKind.DWord);
        RegSet.D(K, "A", 1).Apply();
        // Archive moves the entries out of the live file, so RestoreAll finds nothing and A keeps
        // the applied 1.
        Backup.Archive();
        Assert.Equal(0, Backup.Count);
        Assert.Single(Directory.GetFiles(dir));   // the archived copy, beside it
        Tweaks.RestoreAll(delegate { });
        Assert.Equal(1, Get("A"));
    }

    [Fact]
    public void AutoStart_OnAndOff()
    {
        bool before = Settings.AutoStart;
        try
        {
            Settings.AutoStart = true;
            Assert.True(Settings.AutoStart);
            object v; RegistryValueKind vk;
            Assert.True(Reg.TryGet(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Run", "VelneLix", out v, out vk));
            // The Run value ends with a closing quote and then --tray, so the program path is
            // quoted and the tray flag follows it.
            Assert.EndsWith("\" --tray", (string)v);
            Settings.AutoStart = false;
            Assert.False(Settings.AutoStart);
        }
        finally { Settings.AutoStart = before; }
    }
}
