namespace VelneLix.Core.Net;

public static class UpdateChecker
{
    /// <summary>Returns the remote VersionInfo if it is newer than this build.</summary>
    public static async Task<VersionInfo?> CheckAsync(IApiClient api, CancellationToken ct = default)
    {
        var info = await api.GetVersionAsync(ct).ConfigureAwait(false);
        if (info is null || !Version.TryParse(info.LatestVersion, out var latest))
            return null;
        if (!info.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;                      // never offer a non-HTTPS installer
        var local = AppInfo.Version;
        // Both sides compare on three parts: a two-part version has Build -1, so it is clamped to 0,
        // and Revision is dropped; local 1.4 compares as 1.4.0, remote 1.4.0.0 as 1.4.0.
        var localCmp = new Version(local.Major, local.Minor, Math.Max(0, local.Build));
        var latestCmp = new Version(latest.Major, latest.Minor, Math.Max(0, latest.Build));
        return latestCmp > localCmp ? info : null;
    }
}
