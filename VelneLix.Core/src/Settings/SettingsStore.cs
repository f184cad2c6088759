using System.Text.Json;
using System.Text.Json.Serialization;
using VelneLix.Core.Util;

namespace VelneLix.Core.Settings;

/// <summary>
/// Holds the settings and saves every change at once, atomically. A damaged settings file is set aside
/// and the defaults are used.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>Shared by the settings and backup files: indented, enums written as names.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _file;
    private readonly object _gate = new();

    public AppSettings Current { get; private set; }

    public SettingsStore(string? file = null)
    {
        _file = file ?? Paths.SettingsFile;
        Current = Load();
    }

    private AppSettings Load()
    {
        try
        {
            return File.Exists(_file) ? Parse(File.ReadAllText(_file)) : new AppSettings();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "settings file unreadable; it was set aside");
            AtomicFile.Quarantine(_file);
            return new AppSettings();
        }
    }

    /// <summary>Throws on anything that is not a settings object with all of its sections.</summary>
    private static AppSettings Parse(string json)
    {
        var s = JsonSerializer.Deserialize<AppSettings>(json, Json);
        return s?.General is null || s.Boost?.Games is null || s.Safety is null || s.Updates is null
            ? throw new InvalidDataException("not a VelneLix settings file") : s;
    }

    /// <summary>A failed save is logged; the change still holds for this session.</summary>
    private void Save()
    {
        try { AtomicFile.WriteAllText(_file, JsonSerializer.Serialize(Current, Json)); }
        catch (Exception ex) { Log.Warn(ex, "could not save settings"); }
    }

    public void Update(Action<AppSettings> change)
    {
        lock (_gate) { change(Current); Save(); }
    }

    /// <summary>Throws when the file can't be written.</summary>
    public void Export(string path)
    {
        lock (_gate) File.WriteAllText(path, JsonSerializer.Serialize(Current, Json));
    }

    /// <summary>Throws, leaving the settings as they were, when the file is not valid settings.</summary>
    public void Import(string path)
    {
        var s = Parse(File.ReadAllText(path));
        lock (_gate) { Current = s; Save(); }
    }

    public void Reset()
    {
        lock (_gate) { Current = new AppSettings(); Save(); }
    }
}
