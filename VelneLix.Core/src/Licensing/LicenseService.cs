using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelneLix.Core.Net;
using VelneLix.Core.Settings;
using VelneLix.Core.Util;

namespace VelneLix.Core.Licensing;

/// <summary>
/// Activates the app: trial start, key entry, and the heartbeat (every 6 hours by default) that verifies
/// the signed token against the embedded public key and this machine's HWID.
///
/// A key the server refuses locks the app at the next heartbeat. A network failure never locks anyone
/// on its own: the cached token keeps working until it expires.
/// </summary>
public sealed class LicenseService : IDisposable
{
    /// <summary>Raised (UI thread not implied — marshal before touching views) when Status changes.</summary>
    public event EventHandler<LicenseStatus>? StatusChanged;

    /// <summary>
    /// Starts locked, and stays so until Start applies a usable cached token or the server's token
    /// is accepted.
    /// </summary>
    public LicenseStatus Status { get; private set; } = LicenseStatus.Locked;

    private readonly IApiClient _api;
    private readonly byte[] _publicKey;
    private readonly string _hwid;
    private readonly string _tokenFile;
    private readonly Func<DateTimeOffset> _clock;
    private Timer? _heartbeat;
    private string? _token;
    private bool _trialUsed;

    /// <summary>Ed25519 public key (base64) that verifies the panel's signed tokens.</summary>
    private const string EmbeddedPublicKey = "rjREjzrCjIg2ZPrmSs4nnZgZ3DQ84LHgzRs9/L4tKio=";

    // DPAPI entropy: the cached token isn't a secret (it's signed, not encrypted — anyone may read it),
    // but binding it to this Windows user keeps copying the file to another account pointless.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VelneLix.license.v1");

    /// <param name="publicKeyBase64">Override the embedded key (tests). Null = the real one.</param>
    /// <param name="hwid">Override the machine id (tests / support impersonation).</param>
    /// <param name="tokenFile">Override storage (tests).</param>
    public LicenseService(IApiClient api, string? publicKeyBase64 = null, string? hwid = null,
        string? tokenFile = null, Func<DateTimeOffset>? clock = null)
    {
        _api = api;
        // A key that isn't valid base64 or isn't exactly 32 bytes becomes an empty array.
        // Configured is then false and Verify always returns null, so nothing can unlock.
        _publicKey = TryDecode(publicKeyBase64 ?? EmbeddedPublicKey);
        _hwid = hwid ?? Hwid.Value;
        _tokenFile = tokenFile ?? Paths.TokenFile;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);

        // A bad key doesn't throw here. The error is logged and the app runs locked.
        if (!Configured)
            Log.Error(new InvalidOperationException("license public key missing"), "build is not configured: run scripts/setup-secrets.ps1");
    }

    /// <summary>False only on a misconfigured build (no valid public key).</summary>
    public bool Configured => _publicKey.Length == 32;

    /// <summary>
    /// Returns an empty array rather than null, so _publicKey.Length is always readable.
    /// </summary>
    private static byte[] TryDecode(string b64)
    {
        try
        {
            var k = Convert.FromBase64String(b64);
            return k.Length == 32 ? k : [];
        }
        catch { return []; }
    }

    /// <summary>Load any cached token, then start the heartbeat. Call once at app start.</summary>
    public void Start(TimeSpan? heartbeatEvery = null)
    {
        // save: false because this token was just read from the file. TryLoadCached has already
        // checked the signature, the HWID and the expiry.
        if (TryLoadCached() is { } cached)
            Apply(cached, save: false);

        // First heartbeat after 3 s, then every 6 h unless overridden. RefreshAsync catches its
        // own exceptions, so the discarded task never faults.
        _heartbeat = new Timer(_ => _ = RefreshAsync(),
            null, TimeSpan.FromSeconds(3), heartbeatEvery ?? TimeSpan.FromHours(6));
    }

    /// <summary>
    /// Start the 3-day trial bound to this HWID. Tells the caller what to say on failure.
    /// </summary>
    public async Task<(bool ok, string message)> StartTrialAsync(CancellationToken ct = default)
    {
        var r = await _api.StartTrialAsync(_hwid, Hwid.Label, ct).ConfigureAwait(false);
        // r.Ok alone never unlocks. Accept must also verify the signature, the HWID and the
        // expiry.
        if (r.Ok && Accept(r.Token))
            return (true, "Your 3-day trial is active. Enjoy!");

        // Only the TrialUsed flag changes. The kind and the expiry stay as they were.
        if (r.Error == "trial_used")
        { _trialUsed = true; Publish(Status with { TrialUsed = true }); }

        return (false, Friendly(r.Error));
    }

    /// <summary>Validate a purchased key against panel + HWID, or explain why not.</summary>
    public async Task<(bool ok, string message)> ActivateAsync(string key, CancellationToken ct = default)
    {
        // Null becomes empty, and case and surrounding spaces are normalised before the length
        // check. The check is only a sanity floor; the server judges the key itself.
        key = (key ?? "").Trim().ToUpperInvariant();
        if (key.Length < 10)
            return (false, "Paste the full key — it looks like ZL-XXXXX-XXXXX-XXXXX-XXXXX.");

        var r = await _api.ActivateAsync(key, _hwid, Hwid.Label, ct).ConfigureAwait(false);
        if (r.Ok && Accept(r.Token))
            return (true, "VelneLix is unlocked. Thank you for your support!");

        return (false, Friendly(r.Error));
    }

    /// <summary>
    /// One heartbeat: ask the server, accept only a token that verifies here. Keeps the cached token on
    /// any network failure — except once it's past its own expiry we drop to locked.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            // Only a Full license sends its key. A trial heartbeats by HWID alone.
            var key = Status.Kind == LicenseKind.Full ? Status.Key : null;
            // A leftover token file (for example an expired one) still triggers a heartbeat, so
            // the server can reissue.
            if (Status.Kind == LicenseKind.None && !File.Exists(_tokenFile))
                return; // never licensed on this machine — nothing to refresh

            var r = await _api.HeartbeatAsync(_hwid, key, ct).ConfigureAwait(false);
            if (r.Ok)
            {
                // The result is ignored. A token that doesn't verify leaves Status unchanged.
                Accept(r.Token);
                return;
            }

            switch (r.Error)
            {
                // Locks only if the cached token itself is no longer usable.
                case "offline":
                    ExpireIfStale(); // lenient: a blip never locks anyone down
                    break;
                // Any other code, such as rate_limited or an unknown one, changes nothing.
                case "no_license": case "banned": case "kicked": case "key_in_use": case "invalid_key": case "trial_used":
                    Log.Warn("license revoked by server: {Reason}", r.Error);
                    if (r.Error == "trial_used") _trialUsed = true;
                    // This deletes the cache, so later heartbeats return early until a new trial
                    // or key is accepted.
                    SignOut();
                    break;
            }
        }
        catch (Exception e) { Log.Warn(e, "license refresh failed"); }
    }

    /// <summary>Remove license from this PC (lets the owner re-enter a key after support moves it).</summary>
    public void SignOut()
    {
        _token = null;
        // A failed delete is ignored. Status still drops to None.
        try { File.Delete(_tokenFile); } catch { /* nothing cached */ }
        // _trialUsed survives sign-out, so the trial is not offered again.
        Publish(new LicenseStatus(LicenseKind.None, null, null, _trialUsed));
    }

    /// <summary>Verify, check it names this machine, and apply it. False if it doesn't verify.</summary>
    private bool Accept(string? token)
    {
        // Verify checks only the signature and the shape. IsUsable adds the HWID and the expiry.
        var p = LicenseToken.Verify(token, _publicKey);
        if (p is null || !LicenseToken.IsUsable(p, _hwid, _clock()))
        {
            // A token that doesn't verify *here* is either forged or minted for another machine.
            // Never applied; never cached.
            Log.Warn("server returned a token that does not verify for this machine");
            return false;
        }
        // Set before Apply, because Apply saves _token, not the payload.
        _token = token;
        Apply(p, save: true);
        return true;
    }

    private void Apply(TokenPayload p, bool save)
    {
        // Only the raw signed string is stored, so every reload re-verifies the signature.
        if (save && _token is not null) SaveCached(_token);
        var kind = p.IsFull ? LicenseKind.Full : LicenseKind.Trial;
        // Once any trial token is applied, the flag stays set for this instance.
        if (kind == LicenseKind.Trial) _trialUsed = true;
        Publish(new LicenseStatus(kind,
            DateTimeOffset.FromUnixTimeSeconds(p.ExpiresAt), p.Key, _trialUsed));
    }

    private void ExpireIfStale()
    {
        // With _token null, Verify returns null and the status drops to None.
        var p = LicenseToken.Verify(_token, _publicKey);
        if (p is null || !LicenseToken.IsUsable(p, _hwid, _clock()))
            Publish(new LicenseStatus(LicenseKind.None, null, null, _trialUsed));
    }

    private void Publish(LicenseStatus s)
    {
        // Value equality: an identical status raises no event and logs nothing.
        if (s == Status) return;
        Status = s;
        Log.Info("license: {Kind} until {Exp}", s.Kind, s.ExpiresAt);
        // Runs on the caller's thread. For heartbeats that is the timer thread.
        StatusChanged?.Invoke(this, s);
    }

    private TokenPayload? TryLoadCached()
    {
        try
        {
            if (!File.Exists(_tokenFile)) return null;
            // A file protected for another Windows user, or with other entropy, throws here and
            // yields null.
            var cached = Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(_tokenFile), Entropy, DataProtectionScope.CurrentUser));
            var p = LicenseToken.Verify(cached, _publicKey);
            if (p is null)
            {
                // An unverifiable token is never cached (Accept rejects it before SaveCached),
                // so this file is corrupt — or was forged/copied in. Rename it out of the way
                // rather than deleting: the evidence stays if support ever needs it.
                AtomicFile.Quarantine(_tokenFile);
                return null;
            }
            // Set before the usability check, so an expired trial still counts as used.
            if (p.IsTrial) _trialUsed = true;
            // A valid but unusable token stays on disk. RefreshAsync then still heartbeats because
            // the file exists.
            if (!LicenseToken.IsUsable(p, _hwid, _clock())) return null;
            _token = cached;
            return p;
        }
        catch (Exception e) { Log.Warn(e, "cached license unreadable"); return null; }
    }

    private void SaveCached(string token)
    {
        try
        {
            // If caching fails, the license is still active in memory for this session.
            AtomicFile.WriteAllBytes(_tokenFile,
                ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) { Log.Warn(e, "could not cache license"); }
    }

    /// <summary>Human words for a server error code.</summary>
    internal static string Friendly(string? error) => error switch
    {
        "offline"      => "Can't reach the VelneLix server. Check your internet connection and try again.",
        "invalid_key"  => "That key doesn't exist. Check for typos — keys look like ZL-XXXXX-XXXXX-XXXXX-XXXXX.",
        "key_in_use"   => "This key is already active on another PC. Contact support to move it.",
        "banned"       => "This key has been disabled. Contact support if you think this is a mistake.",
        "trial_used"   => "The free trial on this PC has ended. Get VelneLix for €2.99 to keep every feature.",
        "rate_limited" => "Too many attempts. Please wait a few minutes and try again.",
        _              => "Something went wrong. Please try again in a moment.",
    };

    /// <summary>
    /// Stops future heartbeats. A refresh already in flight is not cancelled.
    /// </summary>
    public void Dispose() => _heartbeat?.Dispose();
}
