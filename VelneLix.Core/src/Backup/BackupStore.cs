/*
 * Records the state of registry values and the active power scheme before each tweak changes them,
 * stores it as a JSON list, and puts it back on Restore. The first capture of a place wins, and
 * each record saves the whole set at once. Restore replays a tweak's originals newest first and
 * forgets the tweak only when every step succeeded. One lock guards the dictionary and every save.
 * A file that can't be read is quarantined and the store starts empty.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;
using VelneLix.Core.Settings;
using VelneLix.Core.Sys;
using VelneLix.Core.Util;

namespace VelneLix.Core.Backup;

/// <summary>
/// One tweak may touch several places; every one is captured the first time it's changed,
/// so reverting hands the machine back to exactly how it was found.
/// </summary>
public sealed class OriginalValue
{
    /// <summary>
    /// Restore treats any Kind other than "powerscheme" as a registry value.
    /// </summary>
    public string Kind { get; set; } = "reg";      // reg | powerscheme
    public Hive Hive { get; set; }
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// When false, Restore deletes the value rather than writing one back.
    /// </summary>
    public bool Existed { get; set; }
    public RegistryValueKind ValueKind { get; set; }
    /// <summary>
    /// Null for a registry value that did not exist; Decode then turns null into 0, an empty array
    /// or an empty string for the kind.
    /// </summary>
    public string? Data { get; set; }             // encoded value, or a power-scheme GUID
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class BackupEntry
{
    public string TweakId { get; set; } = "";
    public DateTimeOffset AppliedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<OriginalValue> Originals { get; set; } = new();
}

/// <summary>
/// Everything a tweak changed, remembered so "Restore everything" can undo it exactly.
///
/// The first value we record for a given place is the true original and later overwrites are
/// ignored — so re-applying never erases what it changed the first time.
/// </summary>
public sealed class BackupStore
{
    private readonly string _file;
    private Dictionary<string, BackupEntry> _entries;   // keyed by tweak id
    /// <summary>
    /// Every public member takes this lock, so a record and a restore never change the dictionary
    /// or the file at the same time.
    /// </summary>
    private readonly object _gate = new();

    public BackupStore(string? file = null)
    {
        _file = file ?? Paths.BackupFile;
        _entries = Load();
    }

    public IReadOnlyCollection<BackupEntry> Entries
    {
        // Returns a copied list, so callers can enumerate it while other threads keep recording.
        get { lock (_gate) return _entries.Values.ToList(); }
    }

    public bool Has(string tweakId) { lock (_gate) return _entries.ContainsKey(tweakId); }

    private Dictionary<string, BackupEntry> Load()
    {
        try
        {
            if (!File.Exists(_file)) return new();
            // Entries with an empty id are dropped; a repeated id makes ToDictionary throw, which
            // sends the whole file to quarantine below.
            var list = JsonSerializer.Deserialize<List<BackupEntry>>(File.ReadAllText(_file), SettingsStore.Json) ?? new();
            return list.Where(e => !string.IsNullOrEmpty(e.TweakId)).ToDictionary(e => e.TweakId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "backup file unreadable; it was set aside");
            // The store then starts empty, so originals in the set-aside file can no longer be
            // restored through it.
            AtomicFile.Quarantine(_file);
            return new();
        }
    }

    /// <summary>
    /// Rewrites the full list on each call; callers already hold _gate.
    /// </summary>
    private void Save() => AtomicFile.WriteAllText(_file, JsonSerializer.Serialize(_entries.Values.ToList(), SettingsStore.Json));

    private BackupEntry Entry(string tweakId)
    {
        // Creates an entry the first time a tweak id is seen.
        if (!_entries.TryGetValue(tweakId, out var e)) _entries[tweakId] = e = new BackupEntry { TweakId = tweakId };
        return e;
    }

    /// <summary>Snapshot a registry value the first time a tweak is about to change it.</summary>
    public void RecordRegistry(string tweakId, Hive hive, string path, string name)
    {
        lock (_gate)
        {
            var e = Entry(tweakId);
            // Hive plus case-insensitive path and name identify a place; a second call for it
            // returns before reading, which keeps the first snapshot.
            if (e.Originals.Any(o => o.Kind == "reg" && o.Hive == hive && Same(o.Path, path) && Same(o.Name, name))) return; // already captured

            // Must run before the tweak writes, or the captured "original" is the new value.
            var (existed, kind, data) = RegistryOps.Read(hive, path, name);
            e.Originals.Add(new OriginalValue
            {
                Kind = "reg", Hive = hive, Path = path, Name = name,
                Existed = existed,
                ValueKind = existed ? kind : RegistryValueKind.Unknown,
                Data = existed ? Encode(kind, data) : null,
            });
            // Saved at once, so the original is on disk before the caller changes anything.
            Save();
        }
    }

    public void RecordPowerScheme(string tweakId, string activeGuid)
    {
        lock (_gate)
        {
            var e = Entry(tweakId);
            // Only the first power scheme GUID recorded for a tweak is kept.
            if (e.Originals.Any(o => o.Kind == "powerscheme")) return;
            e.Originals.Add(new OriginalValue { Kind = "powerscheme", Existed = true, Data = activeGuid });
            Save();
        }
    }

    /// <summary>Put every recorded value back the way it was. True when everything reverted.</summary>
    public bool Restore(string tweakId)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(tweakId, out var e)) return true;
            var ok = true;
            // Undoes in the reverse of capture order: originals [A, B] are restored B, then A.
            foreach (var o in e.Originals.AsEnumerable().Reverse())
            {
                try
                {
                    if (o.Kind == "powerscheme")
                    {
                        // If the recorded GUID can't be made active, a fixed scheme GUID is tried
                        // instead; that fallback's result does not clear ok.
                        if (o.Data != null && !PowerScheme.SetActive(o.Data)) PowerScheme.SetActive("381b4222-f694-41f0-9685-ff5bb260df2e");
                        continue;
                    }
                    // Data is decoded into the .NET type that matches the captured kind before it
                    // is written.
                    if (o.Existed) RegistryOps.Write(o.Hive, o.Path, o.Name, o.ValueKind, Decode(o.ValueKind, o.Data));
                    else RegistryOps.Delete(o.Hive, o.Path, o.Name);
                }
                catch (Exception ex) { ok = false; Log.Warn(ex, "restore failed for {Tweak}: {Hive}\\{Path}\\{Name}", tweakId, o.Hive, o.Path, o.Name); }
            }
            // After any failure the entry and the file stay as they were, so a later Restore tries
            // every original again, even ones already put back.
            if (ok) { _entries.Remove(tweakId); Save(); }
            return ok;
        }
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // ---- value codec ----

    internal static string? Encode(RegistryValueKind kind, object? v) => kind switch
    {
        RegistryValueKind.DWord       => RegistryOps.ToU32(v).ToString(CultureInfo.InvariantCulture),
        RegistryValueKind.QWord       => Convert.ToString(v, CultureInfo.InvariantCulture),
        RegistryValueKind.Binary      => Convert.ToBase64String((byte[])v!),
        RegistryValueKind.MultiString => JsonSerializer.Serialize((string[])v!),
        _                             => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Reverses Encode. A DWord stored as "4294967295" parses back to uint 4294967295, and QWord
    /// text parses to a long.
    /// </summary>
    internal static object Decode(RegistryValueKind kind, string? data) => kind switch
    {
        RegistryValueKind.DWord       => uint.Parse(data ?? "0", CultureInfo.InvariantCulture),
        RegistryValueKind.QWord       => long.Parse(data ?? "0", CultureInfo.InvariantCulture),
        RegistryValueKind.Binary      => Convert.FromBase64String(data ?? ""),
        RegistryValueKind.MultiString => JsonSerializer.Deserialize<string[]>(data ?? "[]") ?? Array.Empty<string>(),
        _                             => data ?? "",
    };
}
