namespace VelneLix.Core.Util;

/// <summary>
/// Writes go to a temp file and are moved into place, so a power loss
/// or crash leaves the previous good copy behind instead of a half-written mess.
/// Corrupt files can be quarantined.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllBytes(string path, byte[] data)
    {
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // A fixed temp name beside the target keeps the move on the same volume.
        string tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            fs.Write(data, 0, data.Length);
            // WriteThrough plus a disk flush make the bytes durable before the rename exposes
            // them.
            fs.Flush(flushToDisk: true);
        }
        // If anything above threw, the old file is untouched and a stale .tmp may be left behind.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// UTF8Encoding(false) writes no byte-order mark.
    /// </summary>
    public static void WriteAllText(string path, string text)
        => WriteAllBytes(path, new System.Text.UTF8Encoding(false).GetBytes(text));

    /// <summary>Set a damaged file aside so the user can send it to support.</summary>
    public static void Quarantine(string path)
    {
        // Best effort: any failure leaves the file where it is.
        try
        {
            if (File.Exists(path))
                File.Move(path, path + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), overwrite: true);
        }
        catch { }
    }
}
