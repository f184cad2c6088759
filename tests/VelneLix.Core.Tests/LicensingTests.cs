/*
 * Tests licence tokens, the LicenseService that activates, starts trials and sends heartbeats, and
 * the update check. A Signer makes tokens for a kind, a hardware id and an expiry, and its public
 * key is what Verify and the service check against. Service wires a LicenseService to an ApiClient
 * whose requests a Server callback answers and records by path. An optional clock lets a test move
 * past a token's expiry.
 */
using System.Net;
using VelneLix.Core.Licensing;
using VelneLix.Core.Net;
using static VelneLix.Core.Tests.Kit;

namespace VelneLix.Core.Tests;

public class LicensingTests
{
    /// <summary>
    /// The hardware id the service is built for. Tokens for any other id verify but are not usable
    /// here.
    /// </summary>
    private const string Me = "hwid-this-pc";
    private readonly Signer _signer = new();
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;

    [Theory]
    [InlineData("valid", true, true)]
    [InlineData("tampered", false, false)]
    [InlineData("other-hwid", true, false)]
    [InlineData("expired", true, false)]
    [InlineData("version-2", false, false)]
    [InlineData("other-key", false, false)]
    public void Token_verifies_only_when_signed_and_usable_only_here_and_now(string kind, bool verifies, bool usable)
    {
        var token = kind switch
        {
            "other-hwid" => _signer.Token("full", "hwid-other-pc", _now.AddDays(30)),
            "expired" => _signer.Token("full", Me, _now.AddSeconds(-1)),
            "version-2" => _signer.Token("full", Me, _now.AddDays(30), v: 2),
            "other-key" => new Signer().Token("full", Me, _now.AddDays(30)),
            _ => _signer.Token("full", Me, _now.AddDays(30)),
        };
        // Flipping one payload character keeps the shape but breaks the signature.
        if (kind == "tampered") token = (token[0] == 'A' ? "B" : "A") + token[1..];

        // Verify checks the signature against _signer's key and returns the payload or null, and
        // IsUsable then checks the hardware id and expiry at _now. A token from a new Signer fails
        // Verify, as do a version-2 token and one with its first character changed. A token for
        // another PC, or one that expired a second ago, verifies but is not usable.
        var p = LicenseToken.Verify(token, Convert.FromBase64String(_signer.PublicBase64));
        Assert.Equal(verifies, p is not null);
        Assert.Equal(usable, p is not null && LicenseToken.IsUsable(p, Me, _now));
    }

    private (LicenseService License, Server Server) Service(Func<HttpRequestMessage, HttpResponseMessage> answer, Func<DateTimeOffset>? clock = null)
    {
        var server = new Server(answer);
        // The Server answers each request and records its path in Asked.
        var api = new ApiClient("http://127.0.0.1:9", server);
        return (new LicenseService(api, _signer.PublicBase64, Me, TempFile("license.bin"), clock), server);
    }

    [Fact]
    public async Task Activate_accepts_a_token_signed_for_this_pc()
    {
        var token = _signer.Token("full", Me, _now.AddDays(365));
        var (license, server) = Service(_ => Server.Json(new { ok = true, token, exp = 0 }));

        // The key is typed in lower case with spaces around it, and the stored key must come back
        // trimmed and upper-cased.
        var (ok, _) = await license.ActivateAsync("  zl-aaaaa-bbbbb-ccccc-ddddd ");

        Assert.True(ok);
        Assert.Equal(["/v1/activate"], server.Asked);
        Assert.Equal(LicenseKind.Full, license.Status.Kind);
        Assert.Equal("ZL-AAAAA-BBBBB-CCCCC-DDDDD", license.Status.Key);
    }

    [Theory]
    [InlineData("ok-but-other-pc", "Something went wrong")]
    [InlineData("invalid_key", "That key doesn't exist")]
    [InlineData("key_in_use", "already active on another PC")]
    [InlineData("http_503", "Something went wrong")]
    [InlineData("offline", "Can't reach the VelneLix server")]
    [InlineData("short-key", "Paste the full key")]
    public async Task Activate_refusals_stay_locked_with_a_human_message(string answer, string message)
    {
        var (license, server) = Service(_ => answer switch
        {
            "ok-but-other-pc" => Server.Json(new { ok = true, token = _signer.Token("full", "hwid-other-pc", _now.AddDays(9)) }),
            "http_503" => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("<html>down</html>") },
            "offline" => throw new HttpRequestException("connection refused"),
            _ => Server.Json(new { ok = false, error = answer }, HttpStatusCode.Forbidden),
        });

        // ZL-123 is refused as too short before any request, so Asked stays empty for that row.
        // Every other row makes exactly one request and stays Locked, including an ok reply whose
        // token was signed for another PC.
        var (ok, text) = await license.ActivateAsync(answer == "short-key" ? "ZL-123" : "ZL-AAAAA-BBBBB-CCCCC-DDDDD");

        Assert.False(ok);
        Assert.Contains(message, text);
        Assert.Equal(LicenseStatus.Locked, license.Status);
        Assert.Equal(answer == "short-key" ? 0 : 1, server.Asked.Count);
    }

    [Fact]
    public async Task Trial_starts_once_and_a_used_trial_is_remembered()
    {
        // A trial token carries no key, and once accepted the status marks the trial as used.
        var (fresh, _) = Service(_ => Server.Json(new { ok = true, token = _signer.Token("trial", Me, _now.AddDays(3), key: null) }));
        Assert.True((await fresh.StartTrialAsync()).ok);
        Assert.Equal(LicenseKind.Trial, fresh.Status.Kind);
        Assert.True(fresh.Status.TrialUsed);

        // A 409 trial_used reply is still remembered: the status becomes None with TrialUsed set.
        var (used, _) = Service(_ => Server.Json(new { ok = false, error = "trial_used" }, HttpStatusCode.Conflict));
        var (ok, text) = await used.StartTrialAsync();
        Assert.False(ok);
        Assert.Contains("free trial on this PC has ended", text);
        Assert.Equal(new LicenseStatus(LicenseKind.None, null, null, TrialUsed: true), used.Status);
    }

    [Theory]
    [InlineData("banned", LicenseKind.None)]
    [InlineData("no_license", LicenseKind.None)]
    [InlineData("rate_limited", LicenseKind.Full)]
    [InlineData("offline", LicenseKind.Full)]
    [InlineData("offline-after-expiry", LicenseKind.None)]
    public async Task Heartbeat_signs_out_on_revocation_but_never_on_a_blip(string reply, LicenseKind after)
    {
        var clock = _now;
        var token = _signer.Token("full", Me, _now.AddDays(1));
        var heartbeat = false;
        // Until heartbeat is set the callback grants activation. After that it replies with the
        // row's error, or throws as if the network were down.
        var (license, server) = Service(_ => !heartbeat ? Server.Json(new { ok = true, token })
            : reply.StartsWith("offline") ? throw new HttpRequestException("no route")
            : Server.Json(new { ok = false, error = reply }, HttpStatusCode.Forbidden), () => clock);
        Assert.True((await license.ActivateAsync("ZL-AAAAA-BBBBB-CCCCC-DDDDD")).ok);

        heartbeat = true;
        // The token lasts one day, so with the clock two days ahead an offline heartbeat can no
        // longer keep Full. Otherwise rate limits and network failures keep the licence, while
        // banned and no_license sign out.
        if (reply == "offline-after-expiry") clock = _now.AddDays(2);
        await license.RefreshAsync();

        Assert.Equal("/v1/heartbeat", server.Asked[^1]);
        Assert.Equal(after, license.Status.Kind);
    }

    [Fact]
    public async Task Heartbeat_asks_nothing_on_a_never_licensed_pc()
    {
        // With no stored licence RefreshAsync must not call the server, and any call would throw
        // here.
        var (license, server) = Service(_ => throw new InvalidOperationException("must not be called"));
        await license.RefreshAsync();
        Assert.Empty(server.Asked);
        Assert.Equal(LicenseStatus.Locked, license.Status);
    }

    [Theory]
    [InlineData("99.0.0", "https://shop.example/VelneLix.exe", true)]
    [InlineData("0.9", "https://shop.example/VelneLix.exe", false)]
    [InlineData("1.0.0.0", "https://shop.example/VelneLix.exe", false)]   // this very build
    [InlineData("99.0.0", "http://shop.example/VelneLix.exe", false)]
    [InlineData("not-a-version", "https://shop.example/VelneLix.exe", false)]
    public async Task Update_is_offered_only_when_newer_and_over_https(string latest, string url, bool offered)
    {
        // An update counts as offered only when LatestVersion equals the row's version. A null
        // result, for an older, equal or unparsable version or an http link, fails that check.
        using var api = new ApiClient("http://127.0.0.1:9", new Server(_ =>
            Server.Json(new { latest_version = latest, download_url = url, sha256 = "00", notes = "" })));
        var info = await UpdateChecker.CheckAsync(api);
        Assert.Equal(offered, info?.LatestVersion == latest);
    }
}
