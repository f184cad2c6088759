/*
 * Server calls the app makes. Trial start, activation and heartbeat take an hwid and return an
 * ApiResult, and the version and price lookups may return null.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace VelneLix.Core.Net;

public interface IApiClient
{
    Task<ApiResult> StartTrialAsync(string hwid, string label, CancellationToken ct = default);
    Task<ApiResult> ActivateAsync(string key, string hwid, string label, CancellationToken ct = default);
    Task<ApiResult> HeartbeatAsync(string hwid, string? key, CancellationToken ct = default);
    Task<VersionInfo?> GetVersionAsync(CancellationToken ct = default);
    Task<PriceInfo?> GetPriceAsync(CancellationToken ct = default);
}
