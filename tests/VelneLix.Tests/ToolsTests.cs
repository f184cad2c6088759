/*
 * Tests the Tools jobs that clean the temp folder, create a System Restore point and purge the
 * standby memory list, and tests Timer05 switching the timer resolution. Results are read back
 * from files under VELNELIX_STATE, such as the points array in restore.json, and from the amounts
 * Mem.Query reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using VelneLix;
using Xunit;

// The Tools page's jobs and the 0.5 ms timer, through the stand-ins of stubs/env.sh (powershell,
// ntdll). CleanTemp empties the whole temp folder ($VELNELIX_STATE/tmp), so this class shares the
// collection of the tests that keep files there.
[Collection("Backup")]
public class ToolsTests
{
    [Fact]
    public void CleanTemp_RemovesAndCountsTheFiles()
    {
        string tmp = Path.GetTempPath(), sub = Path.Combine(tmp, "velnelix-clean-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(sub);
        File.WriteAllBytes(Path.Combine(tmp, "a-" + Guid.NewGuid().ToString("N")), new byte[100]);
        File.WriteAllBytes(Path.Combine(sub, "b"), new byte[100]);
        File.WriteAllBytes(Path.Combine(sub, "c"), new byte[100]);
        // The read-only file must still be deleted, and the count in the second log line must
        // include at least these three files.
        File.SetAttributes(Path.Combine(sub, "c"), FileAttributes.ReadOnly);
        var log = new List<string>();

        Tools.CleanTemp(log.Add);

        Assert.False(Directory.Exists(sub));
        Assert.Empty(Directory.GetFiles(tmp));
        Assert.True(int.Parse(Regex.Match(log[1], @"(\d+) arquivos removidos").Groups[1].Value) >= 3, log[1]);
    }

    [Fact]
    public void CreateRestorePoint_RecordsAPoint()
    {
        string state = Path.Combine(Environment.GetEnvironmentVariable("VELNELIX_STATE"), "restore.json");
        Func<int> points = () => File.Exists(state) ? ((System.Collections.ArrayList)new JavaScriptSerializer()
            .Deserialize<Dictionary<string, object>>(File.ReadAllText(state))["points"]).Count : 0;
        int before = points();
        var log = new List<string>();

        Tools.CreateRestorePoint(log.Add);

        Assert.Equal("  ponto de restauração criado.", log[1]);
        Assert.Equal(before + 1, points());
        // No SystemRestorePointCreationFrequency value may be left in the registry once the point
        // is created.
        Assert.Null(BackupFixture.Get(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "SystemRestorePointCreationFrequency"));
    }

    [Fact]
    public void PurgeStandby_DropsTheStandbyList()
    {
        // A file read once leaves its pages in the cache, which the ntdll stand-in reports as standby.
        string f = Path.Combine(Environment.GetEnvironmentVariable("VELNELIX_STATE"), "standby.bin");
        // 64 << 20 is 64 MiB, enough for the drop in standby after the purge to show.
        File.WriteAllBytes(f, new byte[64 << 20]);
        File.ReadAllBytes(f);
        long free, before, after;
        try
        {
            Assert.True(Mem.Query(out free, out before));
            Assert.True(Mem.PurgeStandby());
            Assert.True(Mem.Query(out free, out after));
            Assert.True(after < before, before + " MB -> " + after + " MB");
        }
        finally { File.Delete(f); }
    }

    [Fact]
    public void Timer05_HoldsHalfAMillisecondWhileOn()
    {
        try
        {
            Timer05.Enable();
            // Enable must hold exactly 0.5 ms, and the finally block turns it off even when the
            // assertion fails.
            Assert.Equal(0.5, Timer05.CurrentMs());
        }
        finally { Timer05.Disable(); }
        // After Disable the reported resolution is back to 15.625 ms.
        Assert.Equal(15.625, Timer05.CurrentMs());
    }
}
