namespace VelneLix.Core.Settings;

/// <summary>Everything the user can choose, saved as settings.json. New instances hold the defaults.</summary>
public sealed class AppSettings
{
    public GeneralSettings General { get; set; } = new();
    public BoostSettings Boost { get; set; } = new();
    public SafetySettings Safety { get; set; } = new();
    public UpdateSettings Updates { get; set; } = new();
    /// <summary>When VelneLix last created a Windows restore point; null until it has.</summary>
    public DateTimeOffset? LastRestorePoint { get; set; }
}

public sealed class GeneralSettings
{
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;
    public string Accent { get; set; } = "#00E5FF";
}

public sealed class BoostSettings
{
    public bool AutoBoost { get; set; } = true;
    public bool AutoRevert { get; set; } = true;
    public bool LowerBackgroundApps { get; set; } = true;
    public bool SwitchPowerPlan { get; set; } = true;
    public bool TimerResolution1ms { get; set; } = true;
    public GamePriority GamePriority { get; set; } = GamePriority.High;
    /// <summary>Lowercase program names ending in .exe.</summary>
    public List<string> Games { get; set; } = GameCatalog.DefaultExecutables.ToList();
}

public sealed class SafetySettings
{
    public bool RestorePointBeforeChanges { get; set; } = true;
    public bool ConfirmBeforeApplying { get; set; } = true;
    public bool SkipRebootTweaks { get; set; }
}

public sealed class UpdateSettings
{
    public bool AutoCheck { get; set; } = true;
}
