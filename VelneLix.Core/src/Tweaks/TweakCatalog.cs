/*
 * Defines the fixed set of system tweaks the app offers and builds it once into All. Each entry
 * pairs display metadata (id, category, risk, reboot and admin flags) with either a PowerPlanTweak
 * or a RegistryTweak holding one or more RegistryEdit values made through R. Most edits use
 * literal key paths and values. Three sets, for GPU interrupts, Nagle and adapter power, come from
 * methods that walk HKLM subkeys through RegistryOps and emit edits for each matching key. Those
 * methods are passed to RegistryTweak as method groups, so RegistryTweak decides when the scan
 * runs.
 */
using Microsoft.Win32;
using VelneLix.Core.Sys;

namespace VelneLix.Core.Tweaks;

public static class TweakCatalog
{
    /// <summary>
    /// Short aliases that keep each R(...) call on one line; DWORD values below are given as int or
    /// uint, and SZ values as strings, such as the mouse tweak's "0".
    /// </summary>
    private const RegistryValueKind DWORD = RegistryValueKind.DWord, SZ = RegistryValueKind.String;
    /// <summary>
    /// GameConfig and Mm are key prefixes shared by several tweaks, and Mm also gets \Tasks\Games
    /// appended for the MMCSS entries. DisplayClass is the ClassGUID value that GpuMsiEdits
    /// matches, and NetClass is the class subkey that NicPowerEdits walks.
    /// </summary>
    private const string DisplayClass = "{4d36e968-e325-11ce-bfc1-08002be10318}", NetClass = "{4d36e972-e325-11ce-bfc1-08002be10318}", GameConfig = @"System\GameConfigStore", Mm = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    /// <summary>
    /// Positional shorthand for a RegistryEdit, taking hive, key path, value name, value kind and
    /// value, in that order.
    /// </summary>
    static RegistryEdit R(Hive h, string path, string name, RegistryValueKind k, object v) => new(h, path, name, k, v);

    /// <summary>
    /// Builds a fresh list whose order follows the banner groups below; it is called only from the
    /// All initializer. Every Id in this list is distinct, so keep new entries unique as well.
    /// </summary>
    static List<Tweak> Build() => new()
    {
        // ---------------------------------------------------------------- GPU
        new RegistryTweak(R(Hive.HKLM, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", DWORD, 2))
        {
            // Properties left out of an initializer keep Tweak's defaults. NeedsAdmin = false is
            // set only on tweaks whose edits are all under HKCU; entries that also touch HKLM,
            // such as gamedvr_off and copilot_off, leave it at the default.
            Id = "hags", Category = TweakCategory.Gpu, NeedsReboot = true,
            Name = "Hardware-accelerated GPU scheduling",
            Description = "Lets the graphics card manage its own memory queue, cutting CPU overhead and input latency on modern GPUs."
        },
        new RegistryTweak(R(Hive.HKCU, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", DWORD, 1),
                          R(Hive.HKCU, @"Software\Microsoft\GameBar", "AllowAutoGameMode", DWORD, 1))
        {
            Id = "game_mode", Category = TweakCategory.Gpu, NeedsAdmin = false,
            Name = "Windows Game Mode",
            Description = "Tells Windows to prioritise the game you're playing and pause background updates while you play."
        },
        new RegistryTweak(R(Hive.HKCU, GameConfig, "GameDVR_FSEBehaviorMode", DWORD, 2),
                          R(Hive.HKCU, GameConfig, "GameDVR_HonorUserFSEBehaviorMode", DWORD, 1),
                          R(Hive.HKCU, GameConfig, "GameDVR_FSEBehavior", DWORD, 2),
                          R(Hive.HKCU, GameConfig, "GameDVR_DXGIHonorFSEWindowsCompatible", DWORD, 1))
        {
            Id = "fse_off", Category = TweakCategory.Gpu, NeedsAdmin = false, Risk = TweakRisk.Moderate,
            Name = "Disable fullscreen optimizations",
            Description = "Runs exclusive-fullscreen games in true fullscreen for the lowest display latency. Alt-Tab may be a little slower."
        },
        new RegistryTweak(R(Hive.HKLM, @"SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode", DWORD, 5))
        {
            Id = "mpo_off", Category = TweakCategory.Gpu, NeedsReboot = true, Risk = TweakRisk.Moderate, Recommended = false,
            Name = "Disable multiplane overlay (MPO)",
            Description = "Fixes flicker and stutter some NVIDIA/AMD drivers have in borderless and multi-monitor setups. Only needed if you see those problems."
        },
        new RegistryTweak(GpuMsiEdits)
        {
            Id = "msi_mode", Category = TweakCategory.Gpu, NeedsReboot = true, Risk = TweakRisk.Advanced, Recommended = false,
            Name = "GPU message-signaled interrupts",
            Description = "Switches the graphics card to MSI interrupts for steadier frame times. Most modern drivers already do this."
        },

        // ---------------------------------------------------------------- CPU
        new PowerPlanTweak()
        {
            Id = "power_plan", Category = TweakCategory.Cpu,
            Name = "High performance power plan",
            Description = "Keeps the CPU at full clock speed instead of parking cores to save power. Uses a bit more electricity."
        },
        new RegistryTweak(R(Hive.HKLM, Mm, "SystemResponsiveness", DWORD, 10),
                          R(Hive.HKLM, Mm + @"\Tasks\Games", "GPU Priority", DWORD, 8),
                          R(Hive.HKLM, Mm + @"\Tasks\Games", "Priority", DWORD, 6),
                          R(Hive.HKLM, Mm + @"\Tasks\Games", "Scheduling Category", SZ, "High"),
                          R(Hive.HKLM, Mm + @"\Tasks\Games", "SFIO Priority", SZ, "High"))
        {
            Id = "mmcss", Category = TweakCategory.Cpu,
            Name = "Game scheduling priority (MMCSS)",
            Description = "Gives games a bigger, higher-priority slice of CPU and GPU time from the Windows multimedia scheduler."
        },
        new RegistryTweak(R(Hive.HKLM, @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "GlobalTimerResolutionRequests", DWORD, 1))
        {
            Id = "timer_global", Category = TweakCategory.Cpu, NeedsReboot = true,
            Name = "Precise system timer",
            Description = "Lets games keep the high-precision 1 ms timer they request on Windows 11, for smoother frame pacing."
        },
        new RegistryTweak(R(Hive.HKLM, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", DWORD, 1))
        {
            Id = "throttling_off", Category = TweakCategory.Cpu, Risk = TweakRisk.Moderate,
            Name = "Disable power throttling",
            Description = "Stops Windows from slowing down apps it thinks are in the background. Slightly higher power use on laptops."
        },

        // ------------------------------------------------------------ Network
        new RegistryTweak(NagleEdits)
        {
            Id = "nagle_off", Category = TweakCategory.Network,
            Name = "Send game packets instantly (Nagle off)",
            Description = "Stops Windows from bundling small network packets together, so your inputs reach the server sooner."
        },
        new RegistryTweak(R(Hive.HKLM, Mm, "NetworkThrottlingIndex", DWORD, uint.MaxValue))
        {
            Id = "net_throttle_off", Category = TweakCategory.Network,
            Name = "Disable network throttling",
            Description = "Removes the limit Windows puts on network traffic while media is playing."
        },
        new RegistryTweak(NicPowerEdits)
        {
            Id = "nic_power", Category = TweakCategory.Network, NeedsReboot = true, Risk = TweakRisk.Moderate,
            Name = "Keep the network adapter awake",
            Description = "Stops Windows from putting your Ethernet/Wi-Fi adapter to sleep to save power, which can cause ping spikes."
        },

        // -------------------------------------------------------------- Input
        new RegistryTweak(R(Hive.HKCU, @"Control Panel\Mouse", "MouseSpeed", SZ, "0"),
                          R(Hive.HKCU, @"Control Panel\Mouse", "MouseThreshold1", SZ, "0"),
                          R(Hive.HKCU, @"Control Panel\Mouse", "MouseThreshold2", SZ, "0"))
        {
            Id = "mouse_accel_off", Category = TweakCategory.Input, NeedsAdmin = false,
            Name = "Raw mouse movement (no acceleration)",
            Description = "Turns off 'Enhance pointer precision' so the same hand movement always moves your aim the same distance."
        },
        new RegistryTweak(R(Hive.HKLM, @"SYSTEM\CurrentControlSet\Services\USB", "DisableSelectiveSuspend", DWORD, 1))
        {
            Id = "usb_suspend_off", Category = TweakCategory.Input, NeedsReboot = true,
            Name = "Keep USB devices awake",
            Description = "Prevents Windows from suspending your mouse, keyboard or headset to save power — no more wake-up lag."
        },

        // ------------------------------------------------------------ Windows
        new RegistryTweak(R(Hive.HKCU, GameConfig, "GameDVR_Enabled", DWORD, 0),
                          R(Hive.HKCU, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", DWORD, 0),
                          R(Hive.HKLM, @"SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR", DWORD, 0))
        {
            Id = "gamedvr_off", Category = TweakCategory.Windows,
            Name = "Disable Xbox Game DVR recording",
            Description = "Stops Windows from constantly recording gameplay in the background (you can still use other recorders)."
        },
        new RegistryTweak(R(Hive.HKCU, @"Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", DWORD, 0),
                          R(Hive.HKCU, @"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", DWORD, 1))
        {
            Id = "bing_off", Category = TweakCategory.Windows, NeedsAdmin = false,
            Name = "Remove web results from Start search",
            Description = "Start menu search only looks at your PC — faster, and no Bing suggestions."
        },
        new RegistryTweak(R(Hive.HKCU, @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", DWORD, 0))
        {
            Id = "adid_off", Category = TweakCategory.Windows, NeedsAdmin = false,
            Name = "Turn off the advertising ID",
            Description = "Stops apps from using a Windows-wide ID to show you targeted ads."
        },
        new RegistryTweak(R(Hive.HKLM, @"SOFTWARE\Policies\Microsoft\Dsh", "AllowNewsAndInterests", DWORD, 0))
        {
            Id = "widgets_off", Category = TweakCategory.Windows,
            Name = "Turn off Widgets",
            Description = "Removes the Widgets board and its background news feed."
        },
        new RegistryTweak(R(Hive.HKCU, @"Software\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", DWORD, 1),
                          R(Hive.HKLM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", DWORD, 1))
        {
            Id = "copilot_off", Category = TweakCategory.Windows, Recommended = false,
            Name = "Turn off Copilot",
            Description = "Disables the built-in Copilot sidebar and its background service."
        },
        new RegistryTweak(R(Hive.HKLM, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", DWORD, 1))
        {
            Id = "telemetry_min", Category = TweakCategory.Windows,
            Name = "Minimal diagnostic data",
            Description = "Sends Microsoft only the required diagnostic data, reducing background network and disk activity."
        },
    };

    /// <summary>
    /// Built once when TweakCatalog is first used, so every caller shares the same Tweak instances.
    /// Build depends only on constants and static methods, not on other static fields, so field
    /// initializer order does not affect it.
    /// </summary>
    public static IReadOnlyList<Tweak> All { get; } = Build();

    // ------------------------------------------------- device-specific sets

    /// <summary>MSI mode for every display adapter, wherever it lives in the PCI tree.</summary>
    static IReadOnlyList<RegistryEdit> GpuMsiEdits()
    {
        var list = new List<RegistryEdit>();
        const string pci = @"SYSTEM\CurrentControlSet\Enum\PCI";
        // Walks two levels below Enum\PCI and tests every second-level key. A machine with two
        // matching adapters yields two edits, and one with none yields an empty list.
        foreach (var vendor in RegistryOps.SubKeys(Hive.HKLM, pci))
            foreach (var device in RegistryOps.SubKeys(Hive.HKLM, pci + @"\" + vendor))
            {
                string path = $@"{pci}\{vendor}\{device}";
                // Only the existence flag and the value are used; the middle tuple element is
                // discarded.
                var (ok, _, v) = RegistryOps.Read(Hive.HKLM, path, "ClassGUID");
                // v as string turns a non-string value into null, which never equals DisplayClass,
                // so such keys are skipped just like missing ones. The GUID comparison ignores
                // case.
                if (!ok || !string.Equals(v as string, DisplayClass, StringComparison.OrdinalIgnoreCase)) continue;
                // The value goes into a nested subkey under the device key, not onto the device
                // key itself.
                list.Add(R(Hive.HKLM, path + @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties",
                           "MSISupported", DWORD, 1));
            }
        return list;
    }

    /// <summary>Nagle off on every interface that has an address — WiFi and Ethernet alike.</summary>
    static IReadOnlyList<RegistryEdit> NagleEdits()
    {
        var list = new List<RegistryEdit>();
        const string root = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
        // Each interface subkey is checked on its own, so an interface with both a DHCP address
        // and static addresses still gets a single pair of edits.
        foreach (var guid in RegistryOps.SubKeys(Hive.HKLM, root))
        {
            string path = root + @"\" + guid;
            // Value is null when the read fails or the data is not a plain string, and null counts
            // as having no DHCP address.
            string? dhcp = RegistryOps.Read(Hive.HKLM, path, "DhcpIPAddress").Value as string;
            // Static addresses are read as a string array; data of any other type becomes null and
            // counts as having none.
            var statics = RegistryOps.Read(Hive.HKLM, path, "IPAddress").Value as string[];
            bool live = (!string.IsNullOrEmpty(dhcp) && dhcp != "0.0.0.0")
                     || (statics != null && statics.Any(a => !string.IsNullOrEmpty(a) && a != "0.0.0.0"));
            if (!live) continue;
            // Both values are written on the interface key itself, giving exactly two edits per
            // live interface.
            list.Add(R(Hive.HKLM, path, "TcpAckFrequency", DWORD, 1));
            list.Add(R(Hive.HKLM, path, "TCPNoDelay", DWORD, 1));
        }
        return list;
    }

    /// <summary>
    /// Keeps Ethernet/Wi-Fi adapters awake by setting PnPCapabilities to 0x18.
    /// </summary>
    static IReadOnlyList<RegistryEdit> NicPowerEdits()
    {
        var list = new List<RegistryEdit>();
        const string root = @"SYSTEM\CurrentControlSet\Control\Class\" + NetClass;
        foreach (var key in RegistryOps.SubKeys(Hive.HKLM, root))
        {
            // int.TryParse turns "0007" into 7 and rejects names such as "Properties", so only
            // numbered subkeys go on to the next check.
            if (!int.TryParse(key, out _)) continue;             // adapters are 0000, 0001, …
            string path = root + @"\" + key;
            // Only the presence of *PhysicalMediaType matters here; its data is never examined.
            if (!RegistryOps.Read(Hive.HKLM, path, "*PhysicalMediaType").Exists) continue; // skip the WAN miniports
            // Every adapter that passes both checks gets the same PnPCapabilities value. If none
            // qualify, the list is empty.
            list.Add(R(Hive.HKLM, path, "PnPCapabilities", DWORD, 0x18));
        }
        return list;
    }
}
