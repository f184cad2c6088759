/*
 * Client for the licensing and update API over one HttpClient. Trial, activation and heartbeat
 * POST JSON bodies through PostAsync, which turns every outcome into an ApiResult. That result is
 * the server's reply, an http_<status> code when the body is not readable JSON, or offline when
 * the request fails or times out. Version and price lookups return null on failure instead.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelneLix.Core.Net;

public sealed record VersionInfo(
    [property: JsonPropertyName("latest_version")] string LatestVersion,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("notes")] string Notes);

public sealed record PriceInfo(
    [property: JsonPropertyName("price")] string Price,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("trial_days")] int TrialDays);

public sealed class ApiClient : IApiClient, IDisposable
{
    private readonly HttpClient _http;

    public ApiClient(string? baseUrl = null, HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = new Uri((baseUrl ?? AppInfo.ApiBase) + "/");
        // Hitting this timeout throws TaskCanceledException, which PostAsync reports as offline,
        // the same as a cancelled token.
        _http.Timeout = TimeSpan.FromSeconds(15);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"VelneLix/{AppInfo.VersionString}");
    }

    private async Task<ApiResult> PostAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync(path, body, ct).ConfigureAwait(false);
            Wire? w = null;
            // A body that is not JSON leaves w null, as does a literal null body; both fall
            // through to the status-code error.
            try { w = await res.Content.ReadFromJsonAsync<Wire>(ct).ConfigureAwait(false); }
            catch (JsonException) { /* non-JSON error page (502/503) */ }
            if (w is null)
                return new ApiResult(false, null, 0, $"http_{(int)res.StatusCode}");
            // Success carries no error; a failure uses the server's error, else the status, so a
            // 403 with {"ok":false} gives http_403.
            return new ApiResult(w.Ok, w.Token, w.Exp, w.Ok ? null : w.Error ?? $"http_{(int)res.StatusCode}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Warn("api {Path} unreachable: {Message}", path, ex.Message);
            return new ApiResult(false, null, 0, "offline");
        }
    }

    public Task<ApiResult> StartTrialAsync(string hwid, string label, CancellationToken ct = default)
        => PostAsync("v1/trial", new { hwid, label }, ct);

    public Task<ApiResult> ActivateAsync(string key, string hwid, string label, CancellationToken ct = default)
        => PostAsync("v1/activate", new { key, hwid, label, version = AppInfo.VersionString }, ct);

    public Task<ApiResult> HeartbeatAsync(string hwid, string? key, CancellationToken ct = default)
        => PostAsync("v1/heartbeat",
            key is null ? (object)new { hwid, version = AppInfo.VersionString }
                        : new { hwid, key, version = AppInfo.VersionString }, ct);

    /// <summary>Null if the version check fails.</summary>
    public async Task<VersionInfo?> GetVersionAsync(CancellationToken ct = default)
    {
        try
        {
            return await _http.GetFromJsonAsync<VersionInfo>("v1/version", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn("version check failed: {Message}", ex.Message);
            return null;
        }
    }

    public async Task<PriceInfo?> GetPriceAsync(CancellationToken ct = default)
    {
        try
        {
            return await _http.GetFromJsonAsync<PriceInfo>("v1/price", ct).ConfigureAwait(false);
        }
        catch { return null; }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Fields missing from the reply take defaults, so an absent ok reads as failure and an absent
    /// exp as 0.
    /// </summary>
    private sealed record Wire(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("exp")] long Exp,
        [property: JsonPropertyName("error")] string? Error);
}
