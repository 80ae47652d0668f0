/*
 * Decides whether printing is allowed by combining a signed licence token kept in LicenseStore, a
 * seven-day trial, a daily free-print allowance and time-limited grant windows, and calls a
 * licence service to activate, renew and cancel. Refresh is the central step: it reads the stored
 * values, verifies the token against a hash of the stored email, and replaces the shared static
 * state. AllowsPrinting, FreePrintsRemaining and StatusJson each call Refresh before reading that
 * state. Most mutating entry points write the store first and then call Refresh, so the state is
 * rebuilt from persisted values. ActivateJson and CancelSubscriptionJson turn failures into
 * ok:false JSON objects instead of throwing.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BriroLia.NativeCore;

/// <summary>
/// All members are static and share one mutable state field, so there is no locking between
/// concurrent callers.
/// </summary>
internal static class ManagedLicense
{
    /// <summary>
    /// Length of the free trial, counted in whole days from the stored first-launch time.
    /// </summary>
    private const int TrialDays = 7;
    /// <summary>
    /// Prints allowed per local calendar day once the trial and any grant window have ended.
    /// </summary>
    internal const int DailyPrintLimit = 3;
    /// <summary>
    /// A verified token with this many whole days or fewer left is reported as renewalSoon, and
    /// CheckIfNeeded then tries to renew it.
    /// </summary>
    private const int RenewalThresholdDays = 30;
    /// <summary>
    /// Converted with Convert.FromHexString into the Ed25519 public key that VerifiedPayload checks
    /// every signature against.
    /// </summary>
    private const string PublicKeyHex = "fc380a9d2d9fcc049b4ad475f2c01280ff4bbd490489c722f98c677fa14b6ebc";
    /// <summary>
    /// The licence service's base URL: the BRIROLIA_LICENSE_SERVICE environment variable when set
    /// (read per request), else the service's own address.
    /// </summary>
    private static string ServiceBase() =>
        Environment.GetEnvironmentVariable("BRIROLIA_LICENSE_SERVICE") is { Length: > 0 } url ? url.TrimEnd('/') : "https://register.license-service.example";
    /// <summary>
    /// Case-insensitive so service and token JSON fields match the Pascal-case properties without
    /// attributes; snake_case fields still need JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions ApiJson = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Starts as a seven-day trial with no print count; the first Refresh overwrites it with the
    /// state derived from the store.
    /// </summary>
    private static LicenseState state = TrialState(TrialDays, -1);

    /// <summary>
    /// Paid, sunset, past-due and cancelled states print freely. A trial prints while days remain
    /// or while the daily allowance is above zero. Expired, revoked and renewalRequired block
    /// printing.
    /// </summary>
    public static bool AllowsPrinting
    {
        get
        {
            Refresh();
            return state.Status switch
            {
                "valid" or "renewalSoon" or "sunsetUnlocked" or "pastDue" or "canceled" => true,
                "trial" => state.DaysRemaining is > 0 || (state.PrintsRemaining ?? 0) > 0,
                _ => false
            };
        }
    }
    /// <summary>
    /// Returns null when printing is not capped and a count when it is. For example, a trial with 0
    /// days left and 1 print used today returns 2, while revoked or expired returns 0.
    /// </summary>
    public static int? FreePrintsRemaining()
    {
        Refresh();
        return state.Status switch
        {
            "valid" or "renewalSoon" or "sunsetUnlocked" or "pastDue" or "canceled" => null,
            "trial" => state.DaysRemaining is > 0 ? null : state.PrintsRemaining ?? 0,
            _ => 0
        };
    }

    /// <summary>
    /// Rebuilds state from the store in a fixed order of precedence: missing credentials fall back
    /// to the trial, an unverifiable token gives renewalRequired or expired, a cancellation past
    /// its access date clears the licence, and otherwise the verified state is used.
    /// </summary>
    public static void Refresh()
    {
        var token = LicenseStore.Read(StoreKey.LicenseToken);
        var email = LicenseStore.Read(StoreKey.LicenseEmail);
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(email)) { SetTrialStatus(); return; }
        // The token carries only a hash of the email, so a token copied under another email fails
        // here.
        var verified = VerifyToken(token, Sha256Hex(email));
        if (verified is null)
        {
            // A stored registration key means the machine was activated before, so the user is
            // told to renew rather than that the licence expired.
            state = LicenseStore.Read(StoreKey.RegistrationKey) is not null ? new LicenseState("renewalRequired") : new LicenseState("expired");
            ApplyStoredLicenseMetadata(state, email);
            return;
        }
        // Cancellation only overrides the verified state when an access-until time was stored and
        // parses; without it the verified status stays and IsCanceled is still set below.
        if (LicenseStore.Read(StoreKey.LicenseCanceled) == "1" &&
            TryParseStoredNumber(LicenseStore.Read(StoreKey.LicenseAccessUntil), out var accessUntilUnix))
        {
            var accessUntil = DateTimeOffset.FromUnixTimeSeconds((long)accessUntilUnix);
            // Once the paid access period ends, all licence keys are wiped and the trial logic
            // takes over. Trial and print counters are kept, so the trial does not restart.
            if (DateTimeOffset.UtcNow > accessUntil) { ClearLicenseData(); SetTrialStatus(); return; }
            verified = new LicenseState("canceled") { AccessUntil = accessUntilUnix };
        }
        ApplyStoredLicenseMetadata(verified, email);
        state = verified;
    }
    /// <summary>
    /// Copies the store's subscription metadata onto whichever state Refresh chose, including the
    /// failure states, so the status JSON can still show them.
    /// </summary>
    private static void ApplyStoredLicenseMetadata(LicenseState target, string email)
    {
        target.Email = email;
        target.RenewsAt = ReadUnix(StoreKey.RenewsAt);
        target.HasSubscription = LicenseStore.Read(StoreKey.HasSubscription) == "1";
        target.IsCanceled = LicenseStore.Read(StoreKey.LicenseCanceled) == "1";
    }
    /// <summary>
    /// Serialised with the shared CoreJson.Camel options; null properties of LicenseState are
    /// written as the options dictate.
    /// </summary>
    public static string StatusJson()
    {
        Refresh();
        return JsonSerializer.Serialize(state, CoreJson.Camel);
    }
    public static string ActivateJson(string email, string key)
    {
        // LicenseException messages are meant for the user and are passed through. Any other
        // exception, such as a network or JSON failure, collapses to a generic message.
        try { Activate(email, key); return JsonSerializer.Serialize(new { ok = true }); }
        catch (LicenseException ex) { return JsonSerializer.Serialize(new { ok = false, error = ex.Message }); }
        catch { return JsonSerializer.Serialize(new { ok = false, error = "Activation failed." }); }
    }
    public static string CancelSubscriptionJson()
    {
        try
        {
            CancelSubscription();
            // accessUntil is included only when Refresh turned the cancellation into the canceled
            // state, which needs a parsed access-until time.
            return JsonSerializer.Serialize(state.Status == "canceled"
                ? new Dictionary<string, object?> { ["ok"] = true, ["accessUntil"] = state.AccessUntil }
                : new Dictionary<string, object?> { ["ok"] = true });
        }
        catch (LicenseException ex) { return JsonSerializer.Serialize(new { ok = false, error = ex.Message }); }
        catch { return JsonSerializer.Serialize(new { ok = false, error = "Cancellation failed." }); }
    }
    /// <summary>
    /// Does nothing unless all four licence values are stored. Renewal is attempted only for an
    /// unverifiable token or one inside the renewal threshold.
    /// </summary>
    public static void CheckIfNeeded()
    {
        string? token = LicenseStore.Read(StoreKey.LicenseToken), email = LicenseStore.Read(StoreKey.LicenseEmail);
        string? registrationKey = LicenseStore.Read(StoreKey.RegistrationKey), licenseId = LicenseStore.Read(StoreKey.LicenseId);
        if (token is null || email is null || registrationKey is null || licenseId is null) return;
        var verified = VerifyToken(token, Sha256Hex(email));
        if (verified is null || verified.Status == "renewalSoon") AttemptRenewal(email, registrationKey, licenseId);
    }
    /// <summary>
    /// Clears only the licence keys, then Refresh drops to the trial path with the existing
    /// first-launch and print counters.
    /// </summary>
    public static void Deactivate() { ClearLicenseData(); Refresh(); }
    /// <summary>
    /// Counts a print against the daily allowance only outside any grant window and after the trial
    /// days have passed.
    /// </summary>
    public static void RecordPrint()
    {
        // PrintCount grows on every call whatever the licence state; a missing or unparsable value
        // restarts it at 1.
        int legacy = int.TryParse(LicenseStore.Read(StoreKey.PrintCount), out var n) ? n + 1 : 1;
        LicenseStore.Write(StoreKey.PrintCount, legacy.ToString(CultureInfo.InvariantCulture));
        if (GrantWindowActive()) { Refresh(); return; }
        // Can also create the first-launch record if none exists yet, which starts the trial clock
        // at this print.
        var firstLaunch = FirstLaunchDate(DateTimeOffset.UtcNow);
        if ((DateTimeOffset.UtcNow - firstLaunch).TotalDays < TrialDays) { Refresh(); return; }
        // The daily key uses local time, while trial and grant checks use UTC, so the allowance
        // resets at local midnight.
        var today = DateTimeOffset.Now.ToString("yyyy-MM-dd");
        // A stored date other than today resets the count. For example, a stored yesterday with 3
        // gives 0, and today's write becomes 1.
        int count = (LicenseStore.Read(StoreKey.DailyPrintDate) ?? "") == today &&
                    int.TryParse(LicenseStore.Read(StoreKey.DailyPrintCount), out var v) ? v : 0;
        LicenseStore.Write(StoreKey.DailyPrintDate, today);
        LicenseStore.Write(StoreKey.DailyPrintCount, (count + 1).ToString(CultureInfo.InvariantCulture));
        Refresh();
    }
    /// <summary>
    /// Records a grant once by id and extends the grant window to the later of the stored and new
    /// end times.
    /// </summary>
    public static void ApplyGrant(string id, double untilUnix)
    {
        // An already-ended grant is ignored and its id is not recorded, so it can still be applied
        // later with a new end time.
        if (DateTimeOffset.FromUnixTimeSeconds((long)untilUnix) <= DateTimeOffset.UtcNow) return;
        // Applied ids are kept as newline-separated text. Add returning false means a duplicate
        // id, which changes nothing.
        var applied = (LicenseStore.Read(StoreKey.AppliedGrants) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        if (!applied.Add(id)) return;
        LicenseStore.Write(StoreKey.AppliedGrants, string.Join('\n', applied.Order()));
        double current = TryParseStoredNumber(LicenseStore.Read(StoreKey.GrantWindowUntil), out var existing) ? existing : 0;
        // The window only grows: a stored end of 2000 and a new grant ending at 1500 keep 2000.
        LicenseStore.Write(StoreKey.GrantWindowUntil, FormatStoredNumber(Math.Max(current, untilUnix)));
        Refresh();
    }
    private static void Activate(string email, string key)
    {
        // The normalised email is used for the request, the hash check and storage, so later
        // hashes in Refresh match the token.
        string normalizedEmail = email.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalizedEmail) || !normalizedEmail.Contains('@')) throw new LicenseException("Enter a valid email address.");
        if (!IsValidKeyFormat(key)) throw new LicenseException("Enter a valid registration key.");
        var response = Post<ActivationResponse>(ServiceBase() + "/activate", new Dictionary<string, string>
        {
            ["email"] = normalizedEmail,
            ["registration_key"] = key.ToUpperInvariant(),
            ["device_id"] = DeviceId()
        });
        if (!response.Ok) throw new LicenseException(LocalizedReason(response.Reason));
        // A response that claims success but whose token fails verification is rejected before
        // anything is written.
        if (response.Token is null || response.LicenseId is null || VerifyToken(response.Token, Sha256Hex(normalizedEmail)) is null)
            throw new LicenseException("Activation failed.");
        // Every store write happens only after the token is verified, so a failed activation
        // leaves the previous licence untouched.
        LicenseStore.Write(StoreKey.LicenseEmail, normalizedEmail);
        LicenseStore.Write(StoreKey.RegistrationKey, key.ToUpperInvariant());
        LicenseStore.Write(StoreKey.LicenseToken, response.Token);
        LicenseStore.Write(StoreKey.LicenseId, response.LicenseId);
        if (response.LicenseType is not null) LicenseStore.Write(StoreKey.LicenseType, response.LicenseType);
        if (response.ExpiresAt is not null) LicenseStore.Write(StoreKey.TokenExpiresAt, response.ExpiresAt.Value.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
        if (response.RenewsAt is not null) LicenseStore.Write(StoreKey.RenewsAt, response.RenewsAt.Value.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
        // A missing has_subscription is stored as "0" here, whereas renewal leaves the stored
        // value alone when it is absent.
        LicenseStore.Write(StoreKey.HasSubscription, response.HasSubscription == true ? "1" : "0");
        // Clears any earlier cancellation so the newly activated licence is not reported as
        // canceled.
        LicenseStore.Delete(StoreKey.LicenseCanceled);
        LicenseStore.Delete(StoreKey.LicenseAccessUntil);
        LicenseStore.Write(StoreKey.LastValidatedAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
        Refresh();
    }
    private static void CancelSubscription()
    {
        string? email = LicenseStore.Read(StoreKey.LicenseEmail);
        string? registrationKey = LicenseStore.Read(StoreKey.RegistrationKey);
        string? licenseId = LicenseStore.Read(StoreKey.LicenseId);
        // All three identifiers are required by the service, and a missing one fails before any
        // network call.
        if (email is null || registrationKey is null || licenseId is null) throw new LicenseException("Cancellation failed.");
        var response = Post<CancelSubscriptionResponse>(ServiceBase() + "/cancel-subscription", new Dictionary<string, string>
        {
            ["email"] = email,
            ["registration_key"] = registrationKey,
            ["license_id"] = licenseId
        });
        if (!response.Ok) throw new LicenseException(LocalizedReason(response.Reason));
        LicenseStore.Write(StoreKey.LicenseCanceled, "1");
        // Without an access-until time in the response, Refresh keeps the token's own status and
        // only IsCanceled becomes true.
        if (response.AccessUntil is not null) LicenseStore.Write(StoreKey.LicenseAccessUntil, response.AccessUntil.Value.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
        Refresh();
    }
    /// <summary>
    /// Never throws. On failure it keeps or downgrades the current state, and on success it stores
    /// the new token and rebuilds the state.
    /// </summary>
    private static void AttemptRenewal(string email, string registrationKey, string licenseId)
    {
        try
        {
            var response = Post<RenewalResponse>(ServiceBase() + "/renew", new Dictionary<string, string>
            {
                ["email"] = email,
                ["registration_key"] = registrationKey,
                ["license_id"] = licenseId
            });
            // Revoked and inactive or expired answers replace the state directly without Refresh;
            // any other reason keeps the current state, so a temporary service error does not lock
            // out the user.
            if (!response.Ok || response.Token is null)
            {
                state = response.Reason switch
                {
                    "revoked" => new LicenseState("revoked"),
                    "inactive" or "expired" => new LicenseState("expired"),
                    _ => state
                };
                return;
            }
            LicenseStore.Write(StoreKey.LicenseToken, response.Token);
            if (response.ExpiresAt is not null) LicenseStore.Write(StoreKey.TokenExpiresAt, response.ExpiresAt.Value.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            if (response.RenewsAt is not null) LicenseStore.Write(StoreKey.RenewsAt, response.RenewsAt.Value.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            // Unlike activation, an absent has_subscription leaves the stored flag as it was.
            if (response.HasSubscription is not null) LicenseStore.Write(StoreKey.HasSubscription, response.HasSubscription == true ? "1" : "0");
            LicenseStore.Write(StoreKey.LastValidatedAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            Refresh();
        }
        catch
        {
            Refresh();
        }
    }
    /// <summary>
    /// Blocks on a fresh HttpClient with a 15-second timeout. The HTTP status code is not checked:
    /// any body that deserialises to T is returned, and callers read its Ok field.
    /// </summary>
    private static T Post<T>(string url, Dictionary<string, string> body)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = client.PostAsync(url, content).GetAwaiter().GetResult();
        var payloadText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // A body of JSON null becomes a LicenseException. Invalid JSON and transport failures
        // throw their own exceptions to the caller.
        return JsonSerializer.Deserialize<T>(payloadText, ApiJson) ?? throw new LicenseException("Network connection required.");
    }
    /// <summary>
    /// Returns null for a bad signature, wrong issuer, audience, token version, email hash or an
    /// expired token; otherwise maps the claims to a display state.
    /// </summary>
    private static LicenseState? VerifyToken(string token, string emailHash)
    {
        if (VerifiedPayload(token) is not { } payloadText) return null;
        var payload = JsonSerializer.Deserialize<TokenPayload>(payloadText, ApiJson);
        if (payload is null || payload.Iss != "register.license-service.example" || payload.Aud != "BriroLia" ||
            payload.TokenVersion != 1 || payload.EmailHash != emailHash) return null;
        // A lifetime token in sunset mode unlocks permanently and skips the expiry check entirely.
        if (payload.Mode == "sunset" && payload.LicenseType == "lifetime" && payload.Status == "sunset")
            return new LicenseState("sunsetUnlocked");
        var expiry = DateTimeOffset.FromUnixTimeSeconds(payload.Exp);
        if (DateTimeOffset.UtcNow >= expiry) return null;
        string type = payload.LicenseType == "monthly" ? "monthly" : "lifetime";
        // Whole days are truncated: 30.9 days left counts as 30 and gives renewalSoon, while 31.2
        // counts as 31. This check comes first, so a past_due token near expiry reports
        // renewalSoon.
        if ((int)(expiry - DateTimeOffset.UtcNow).TotalDays <= RenewalThresholdDays)
            return new LicenseState("renewalSoon") { LicenseType = type, ExpiresAt = expiry.ToUnixTimeSeconds() };
        if (payload.Status == "past_due")
            return new LicenseState("pastDue") { Until = expiry.ToUnixTimeSeconds() };
        // Any license_type other than monthly is treated as lifetime, and a lifetime state carries
        // no expiry.
        return new LicenseState("valid") { LicenseType = type, ExpiresAt = type == "monthly" ? expiry.ToUnixTimeSeconds() : null };
    }
    /// <summary>
    /// The payload text of a three-part token whose signature verifies with the public key; null
    /// otherwise. The licence token and the signed announcement feed both go through it.
    /// </summary>
    internal static string? VerifiedPayload(string token)
    {
        // Only the compact header.payload.signature form is accepted. The header is signed but
        // never inspected.
        string[] parts = token.Split('.');
        if (parts.Length != 3) return null;
        byte[] signature = Base64UrlDecode(parts[2]);
        var key = new Ed25519PublicKeyParameters(Convert.FromHexString(PublicKeyHex));
        // The signature covers the exact UTF-8 bytes of the first two parts joined by a dot, so
        // re-encoding either part invalidates it.
        byte[] signed = Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]);
        var verifier = new Ed25519Signer();
        verifier.Init(false, key);
        verifier.BlockUpdate(signed, 0, signed.Length);
        if (!verifier.VerifySignature(signature)) return null;
        // The payload is decoded only after the signature passes.
        return Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
    }
    /// <summary>
    /// Chooses the trial state in a fixed order: an active grant window first, then the exhausted
    /// flag, then days left since first launch.
    /// </summary>
    private static void SetTrialStatus()
    {
        if (GrantWindowUntil() is { } grant && DateTimeOffset.UtcNow < grant)
        { state = TrialState(Math.Max(1, (int)(grant - DateTimeOffset.UtcNow).TotalDays), -1); return; }
        // The exhausted flag latches, so moving the clock back or editing the first-launch value
        // no longer brings trial days back.
        if (LicenseStore.Read(StoreKey.TrialExhausted) == "1") { state = TrialState(0, DailyPrintsRemaining()); return; }
        var firstLaunch = FirstLaunchDate(DateTimeOffset.UtcNow);
        // Truncated days: a first launch 3.5 days ago gives elapsed 3 and 4 days remaining.
        int elapsed = (int)(DateTimeOffset.UtcNow - firstLaunch).TotalDays;
        int remaining = Math.Max(0, TrialDays - elapsed);
        if (remaining > 0) { state = TrialState(remaining, -1); return; }
        LicenseStore.Write(StoreKey.TrialExhausted, "1");
        state = TrialState(0, DailyPrintsRemaining());
    }
    /// <summary>
    /// Uses the same local-date rule as RecordPrint: a count stored under another date counts as 0
    /// used, giving the full limit of 3.
    /// </summary>
    private static int DailyPrintsRemaining()
    {
        var today = DateTimeOffset.Now.ToString("yyyy-MM-dd");
        int used = (LicenseStore.Read(StoreKey.DailyPrintDate) ?? "") == today &&
                   int.TryParse(LicenseStore.Read(StoreKey.DailyPrintCount), out var value) ? value : 0;
        return Math.Max(0, DailyPrintLimit - used);
    }
    /// <summary>
    /// The first call with nothing stored persists the given time, and that record then fixes the
    /// trial start.
    /// </summary>
    private static DateTimeOffset FirstLaunchDate(DateTimeOffset now)
    {
        if (TryParseStoredNumber(LicenseStore.Read(StoreKey.FirstLaunch), out var seconds))
            return DateTimeOffset.FromUnixTimeSeconds((long)seconds);
        LicenseStore.Write(StoreKey.FirstLaunch, now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
        return now;
    }
    private static bool GrantWindowActive() =>
        GrantWindowUntil() is { } until && DateTimeOffset.UtcNow < until;
    /// <summary>
    /// Null when nothing is stored or the value does not parse; a past time is still returned and
    /// callers compare it with now.
    /// </summary>
    private static DateTimeOffset? GrantWindowUntil()
    {
        if (!TryParseStoredNumber(LicenseStore.Read(StoreKey.GrantWindowUntil), out var value)) return null;
        return DateTimeOffset.FromUnixTimeSeconds((long)value);
    }
    /// <summary>
    /// Generated once and persisted, so the same id is sent on every later activation from this
    /// store.
    /// </summary>
    internal static string DeviceId()
    {
        string? existing = LicenseStore.Read(StoreKey.DeviceId);
        if (existing is not null) return existing;
        string next = Guid.NewGuid().ToString();
        LicenseStore.Write(StoreKey.DeviceId, next);
        return next;
    }
    /// <summary>
    /// Removes the 11 licence keys only. The device id, grants, first-launch, trial-exhausted and
    /// print counters survive.
    /// </summary>
    private static void ClearLicenseData()
    {
        foreach (var key in new[] { StoreKey.LicenseEmail, StoreKey.RegistrationKey, StoreKey.LicenseToken, StoreKey.LicenseId, StoreKey.LicenseType, StoreKey.TokenExpiresAt, StoreKey.LastValidatedAt, StoreKey.RenewsAt, StoreKey.LicenseCanceled, StoreKey.LicenseAccessUntil, StoreKey.HasSubscription })
            LicenseStore.Delete(key);
    }
    /// <summary>
    /// Invariant culture and Float style make stored numbers read the same in any locale, including
    /// fractional or exponent forms.
    /// </summary>
    internal static bool TryParseStoredNumber(string? value, out double result) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    /// <summary>
    /// "R" round-trips the double, so the grant window's end time is read back unchanged by
    /// TryParseStoredNumber.
    /// </summary>
    internal static string FormatStoredNumber(double value) =>
        value.ToString("R", CultureInfo.InvariantCulture);
    private static double? ReadUnix(StoreKey key) => TryParseStoredNumber(LicenseStore.Read(key), out var v) ? v : null;
    private static LicenseState TrialState(int days, int prints) => new("trial") { DaysRemaining = days, PrintsRemaining = prints };
    /// <summary>
    /// The key is upper-cased before the prefix check, so a lower-case key passes, and the compact
    /// form must be 24 characters long.
    /// </summary>
    private static bool IsValidKeyFormat(string key)
    {
        var compact = new string(key.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Letters and digits only, so dashes or spaces are ignored. "FENRALIN" plus exactly 20 more
        // characters, 24 in all. The key sent to the server keeps its separators.
        return compact.StartsWith("FENRALIN") && compact[4..].Length == 20;
    }
    /// <summary>
    /// Lower-case hex of SHA-256 over the UTF-8 email, in the same form as the token's email_hash
    /// claim.
    /// </summary>
    private static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// Base64url to standard Base64 with padding restored: an 86-character part gains "==" to reach
    /// 88. Characters outside the alphabet make Convert.FromBase64String throw instead of
    /// returning.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        string padded = value.Replace('-', '+').Replace('_', '/');
        while (padded.Length % 4 != 0) padded += "=";
        return Convert.FromBase64String(padded);
    }
    /// <summary>
    /// Maps service reason codes to user-facing text. Unknown codes are embedded in the message,
    /// and a null reason reads as a generic activation failure.
    /// </summary>
    private static string LocalizedReason(string? reason) => reason switch
    {
        null => "Activation failed.",
        "not_found" or "key_mismatch" => "Activation failed.",
        "revoked" => "This license has been revoked. Contact support.",
        "inactive" => "This subscription is no longer active.",
        "rate_limited" => "Too many attempts. Try again in a few minutes.",
        "activation_limit_exceeded" => "This key has reached its activation limit. Please contact support at support@license-service.example.",
        "machine_limit" or "already_activated" or "seat_limit" =>
            "This license is already active on another machine. Deactivate it there first, or purchase an additional seat.",
        _ => $"Activation rejected: {reason}. Contact support if this is unexpected."
    };
    /// <summary>
    /// Marks errors whose message is meant to reach the user through the JSON wrappers.
    /// </summary>
    private sealed class LicenseException(string message) : Exception(message);
    /// <summary>
    /// Claims decoded from a verified token. Exp is Unix seconds, and a missing token_version stays
    /// 0, which fails the version check.
    /// </summary>
    private sealed class TokenPayload
    {
        public string Iss { get; set; } = "";
        public string Aud { get; set; } = "";
        [JsonPropertyName("token_version")] public int TokenVersion { get; set; }
        [JsonPropertyName("license_type")] public string LicenseType { get; set; } = "";
        [JsonPropertyName("email_hash")] public string EmailHash { get; set; } = "";
        public long Exp { get; set; }
        public string Status { get; set; } = "";
        public string? Mode { get; set; }
    }
    /// <summary>
    /// Activation reply. Dates must arrive in a form System.Text.Json reads as DateTimeOffset, or
    /// the whole call throws.
    /// </summary>
    private sealed class ActivationResponse
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        [JsonPropertyName("license_id")] public string? LicenseId { get; set; }
        [JsonPropertyName("license_type")] public string? LicenseType { get; set; }
        public string? Token { get; set; }
        [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; set; }
        [JsonPropertyName("renews_at")] public DateTimeOffset? RenewsAt { get; set; }
        [JsonPropertyName("has_subscription")] public bool? HasSubscription { get; set; }
    }
    /// <summary>
    /// Renewal reply. A null token counts as failure even when Ok is true.
    /// </summary>
    private sealed class RenewalResponse
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public string? Token { get; set; }
        [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; set; }
        [JsonPropertyName("renews_at")] public DateTimeOffset? RenewsAt { get; set; }
        [JsonPropertyName("has_subscription")] public bool? HasSubscription { get; set; }
    }
    /// <summary>
    /// Cancellation reply. AccessUntil decides whether Refresh can report the canceled state.
    /// </summary>
    private sealed class CancelSubscriptionResponse
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        [JsonPropertyName("access_until")] public DateTimeOffset? AccessUntil { get; set; }
    }
    /// <summary>
    /// Snapshot serialised by StatusJson. Only the fields the chosen status needs are set, and
    /// times are Unix seconds held as doubles.
    /// </summary>
    private sealed class LicenseState(string status)
    {
        public string Status { get; set; } = status;
        public string? LicenseType { get; set; }
        public double? ExpiresAt { get; set; }
        public double? Until { get; set; }
        public double? AccessUntil { get; set; }
        public int? DaysRemaining { get; set; }
        public int? PrintsRemaining { get; set; }
        public string? Email { get; set; }
        public double? RenewsAt { get; set; }
        public bool HasSubscription { get; set; }
        public bool IsCanceled { get; set; }
    }
}
