/*
 * Keeps a point-of-sale till connected to a back-office server and decides how far its licence
 * lets it work. Enrolment, signup and sign-in all go through ConnectAsync, which posts one JSON
 * body. On success, Store saves the server address, the device token, the identity and the licence
 * through the engine, then calls Evaluate. On refusal, Refused turns the reply into text and field
 * errors for the form. Evaluate checks the stored signed licence offline and sets State, which
 * BackOfficeLocked and CardsEnabled read. RenewIfDueAsync later fetches a fresh licence and
 * identity, at most once every 30 minutes.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Devices;
using Microsoft.Win32;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Services.Licensing;

/// <summary>
/// This till's identity with the cloud, and the licence it carries.
///
/// A till is connected with an enrolment code, or with the account owner's e-mail
/// and password: signing up creates the account and enrols the till in one call.
///
/// The device token lives in the machine's secret store through the engine. The
/// licence itself isn't a secret — it's an RS256 JWS this app can verify offline
/// against the public key below — so it's stored beside the token. A lapsed licence
/// keeps the till in a grace period before the back-office screens lock.
/// </summary>
public sealed class LicenceService
{
    /// <summary>
    /// Engine machine-configuration key for the server base address. Store writes it already
    /// trimmed and with no trailing slash, so request paths are appended straight to it.
    /// </summary>
    private const string ServerUrlKey = "backoffice_url";

    /// <summary>
    /// Name of the device token in the engine's secret store. It is also the value name
    /// ReadLegacyToken looks for in the registry.
    /// </summary>
    private const string TokenKey = "device_token_protected";
    /// <summary>
    /// Key of the stored licence. It doubles as the JSON property name of the licence in server
    /// replies.
    /// </summary>
    private const string LicenceKey = "licence";
    /// <summary>
    /// Key of the raw identity object from the last enrolment or renewal. AwaitingTicketSeries
    /// searches this text.
    /// </summary>
    private const string IdentityKey = "identity_json";

    /// <summary>
    /// Verify requires the payload's "iss" and "aud" claims to equal these two values exactly.
    /// </summary>
    private const string Audience = "garmeto-pos";
    private const string Issuer   = "https://accounts.garmeto.com";

    /// Where builds before the engine's secret store kept the DPAPI-sealed token.
    private const string LegacyRegistryPath = "Software\\GarmeTo\\POS";

    /// <summary>
    /// Public key that every licence signature is checked against in Verify.
    /// </summary>
    private const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAmwqHdFzMqiBb+BLJuyIn\r\n/J2Ia/DNWZh+sDJ8f+OWQBeJGq/2ypbXp1lJz/xfWOUQCJequrU1Fx6ip5FwgZuA\r\nKf5hO7vFfPEyxEyTu8ZTJJK38jgc30oW6PFVVkwFHxeoLIrMOOl5RmAIENYsnMq3\r\nP8ksxyL4zgRuGGG2rNS6TwKY6l9tb8yTtJQ/3gqKkyRM37GXl9ApQYKHThP+/AWp\r\naK8AE2e35OBbR89xImF1EqzqCBke8tCI/tz/lgmGweWkeXbYcqp/voCLZWnJHDGY\r\n7If+AoHD/eZu7Hmn0R+nxSCQAL99waBgoMRPfRGS8kRfR34in/z8ZgY6P1Q9kZtQ\r\nKQIDAQAB\r\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Extra entropy handed to DPAPI when unsealing a registry token. It must match the bytes used
    /// when the token was sealed, or Unprotect fails and that hive is skipped.
    /// </summary>
    private static readonly byte[] LegacyEntropy = Encoding.UTF8.GetBytes("GarmeTo.POS.device-token.v1");

    /// <summary>
    /// A licence past "exp" by up to this span counts as Grace. Past that it counts as Expired.
    /// </summary>
    private static readonly TimeSpan GraceWindow = TimeSpan.FromDays(30);
    /// <summary>
    /// A Valid licence issued less than this long ago is not renewed.
    /// </summary>
    private static readonly TimeSpan RenewAfter  = TimeSpan.FromHours(20);

    /// Keys in a refusal body that belong to a field of the form the person just
    /// filled in. Anything else in a 400 body is text for the reader.
    private static readonly string[] FormFields =
        ["business_name", "first_name", "last_name", "email", "password", "code"];

    /// <summary>
    /// Source of all machine storage, the secret store, identity, register number and ticket
    /// series.
    /// </summary>
    private readonly PosEngine _engine;
    /// <summary>
    /// A request that runs past 20 seconds surfaces as TaskCanceledException without the caller's
    /// token being cancelled. ConnectAsync reports that as "did not answer in time".
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Starts at MinValue so the first RenewIfDueAsync call is never held back by the 30-minute
    /// throttle.
    /// </summary>
    private DateTimeOffset _lastRenewAttempt = DateTimeOffset.MinValue;

    public LicenceService(PosEngine engine) => _engine = engine;

    /// <summary>
    /// Raised by Set only when the state or message actually changes, and by RenewIfDueAsync when a
    /// 402 reply updates the message.
    /// </summary>
    public event Action? Changed;

    // ---------- state ----------

    public string? ServerUrl    => ReadString(ServerUrlKey);
    /// <summary>
    /// Reads the token again on every call, which may also move a legacy registry token into the
    /// secret store.
    /// </summary>
    public bool    IsEnrolled   => !string.IsNullOrEmpty(DeviceToken);
    public string? DeviceToken  => ReadDeviceToken();
    public string? LicenceToken => ReadString(LicenceKey);

    /// <summary>
    /// Null until Evaluate verifies a licence. It is cleared again when verification throws.
    /// </summary>
    public LicenceClaims? Claims { get; private set; }
    public LicenceState   State  { get; private set; }
    public string         StateMessage { get; private set; } = "";

    /// Back-office screens lock when there is no licence, when it has expired past
    /// its grace window, or when it does not verify.
    public bool BackOfficeLocked
        => State is LicenceState.Unlicensed or LicenceState.Expired or LicenceState.Tampered;

    /// Card payments need a usable licence that lists the "cards" feature.
    public bool CardsEnabled
        => State is LicenceState.Valid or LicenceState.Grace
           && Claims is { } claims && claims.Features.Contains("cards");

    /// <summary>
    /// Checks run in a fixed order, and the first one that fails decides the state. The order is:
    /// no token, then no licence text, then a bad signature or claims, then a tenant mismatch, and
    /// finally age. For example, exp ten days ago gives Grace, and exp 31 days ago gives Expired.
    /// </summary>
    public LicenceState Evaluate()
    {
        if (!IsEnrolled)
        {
            Set(LicenceState.NotEnrolled, "This till is not enrolled with GarmeTo. Register Setup → Enrol.");
            return State;
        }

        var token = LicenceToken;
        // Store writes an empty string when the server issued no licence, so that case lands here
        // as Unlicensed.
        if (string.IsNullOrEmpty(token))
        {
            Set(LicenceState.Unlicensed, "No licence yet. Ask the GarmeTo account owner to check the account.");
            return State;
        }

        LicenceClaims claims;
        try
        {
            // Any throw counts as Tampered. That includes a malformed segment, a bad signature,
            // the wrong issuer or audience, and a missing iat or exp. The exception's message is
            // shown to the user.
            claims = Verify(token);
        }
        catch (Exception ex)
        {
            Claims = null;
            Set(LicenceState.Tampered, "The licence on this till is not valid: " + ex.Message);
            return State;
        }

        Claims = claims;
        // Only checked when the engine already holds an enrolled identity. A database with no
        // identity accepts any tenant.
        if (_engine.GetIdentity() is { } identity && identity.IsEnrolled && identity.TenantId != claims.TenantId)
        {
            Set(LicenceState.Tampered,
                $"This database belongs to tenant {identity.TenantId} but the licence is for tenant {claims.TenantId}.");
            return State;
        }

        var now = DateTimeOffset.UtcNow;
        // The boundaries are inclusive. Exactly at exp is still Valid, and exactly 30 days after
        // it is still Grace.
        if (now <= claims.ExpiresAt)
            Set(LicenceState.Valid, "");
        else if (now - claims.ExpiresAt <= GraceWindow)
            Set(LicenceState.Grace, $"Licence expired {claims.ExpiresAt:d} — renewing when online.");
        else
            Set(LicenceState.Expired, "Licence expired — back-office screens are locked until it renews.");
        return State;
    }

    // ---------- enrolment ----------

    /// POST {serverUrl}/api/v1/pos/enrol.
    public Task<EnrolResult> EnrolAsync(string serverUrl, string code, CancellationToken ct = default)
        => ConnectAsync(serverUrl, "/api/v1/pos/enrol/", "Enrolled",
            w => w.WriteString("code", (code ?? "").Trim()), ct);

    /// POST {serverUrl}/api/v1/pos/account/signup — the no-key path. Creates the
    /// account and enrols this till in one call.
    public Task<EnrolResult> SignUpAsync(string serverUrl, string businessName, string firstName, string lastName,
                                         string email, string password, CancellationToken ct = default)
        => ConnectAsync(serverUrl, "/api/v1/pos/account/signup/", "Account created. Connected",
            w =>
            {
                w.WriteString("business_name", (businessName ?? "").Trim());
                w.WriteString("first_name",    (firstName    ?? "").Trim());
                w.WriteString("last_name",     (lastName     ?? "").Trim());
                w.WriteString("email",         (email        ?? "").Trim());
                w.WriteString("password",      password ?? "");
            }, ct);

    /// POST {serverUrl}/api/v1/pos/account/signin — enrols against an existing
    /// account. registerId names the register to take when the server answered 409
    /// with a list of registers to choose from.
    public Task<EnrolResult> SignInAsync(string serverUrl, string email, string password,
                                         int? registerId = null, CancellationToken ct = default)
        => ConnectAsync(serverUrl, "/api/v1/pos/account/signin/", "Connected",
            w =>
            {
                w.WriteString("email", (email ?? "").Trim());
                w.WriteString("password", password ?? "");
                if (registerId is int r) w.WriteNumber("register_id", r);
            }, ct);

    /// The POST half shared by enrolment, signup and sign-in: fields writes the things
    /// that differ, and the wire envelope, the response handling and the faults stay in one place.
    private async Task<EnrolResult> ConnectAsync(string serverUrl, string path, string doneWord,
                                                 Action<Utf8JsonWriter> fields, CancellationToken ct)
    {
        serverUrl = (serverUrl ?? "").Trim().TrimEnd('/');
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var server) ||
            !server.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return new EnrolResult(false, "Enter the server address, e.g. https://garmeto.com", null, null);
        }

        // The body is built in memory so the common machine fields follow whatever the caller's
        // fields delegate wrote.
        var buffer = new ArrayBufferWriter<byte>(512);
        try
        {
            // The writer is disposed before the body is created, which flushes the pending bytes
            // into the buffer.
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                fields(writer);
                writer.WriteString("machine_name", MachineName());
                writer.WriteString("machine_fingerprint", MachineFingerprint());
                writer.WriteString("app_version", AppVersion());
                writer.WriteString("platform", PlatformName());
                writer.WriteEndObject();
            }

            // The body wraps the buffer's memory without copying, so the buffer must stay intact
            // until the request finishes. The finally block clears it only afterwards.
            using var body = new ReadOnlyMemoryContent(buffer.WrittenMemory);
            body.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            using var res = await _http.PostAsync(serverUrl + path, body, ct);
            // On the error path this text is the reason the cashier is shown, so a body
            // that isn't well-formed JSON must not be allowed to turn into a second,
            // misleading error.
            using var doc = ParseOrEmpty(await res.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // A 2xx reply still fails in Store if it lacks a device token or identity.
            return res.IsSuccessStatusCode
                ? Store(serverUrl, root, doneWord)
                : Refused(res, root);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (TaskCanceledException)
        {
            // Reached when the HttpClient timeout fires, because cancellation by the caller's
            // token was rethrown by the filter above.
            return new EnrolResult(false, $"{server.Host} did not answer in time. Try again in a minute.", null, null);
        }
        catch (HttpRequestException)
        {
            // NetworkInterface only says whether some network interface is up. It tells apart a
            // device with no link from an unreachable server.
            return new EnrolResult(false,
                NetworkInterface.GetIsNetworkAvailable()
                    ? $"Could not reach {server.Host}. Check the internet connection and the server address, or try again in a minute."
                    : "This device is not connected to the internet. Connect it and try again.",
                null, null);
        }
        catch (Exception ex)
        {
            // Also catches throws from Store, such as a failed WriteString or an identity with no
            // "tenant_id". These are shown with their own message.
            return new EnrolResult(false, $"Could not connect this till: {ex.Message}", null, null);
        }
        finally
        {
            buffer.Clear();
        }
    }

    /// <summary>
    /// Saves in order: server address, token, identity and licence. Then it hands tenant, store,
    /// register and ticket series to the engine. Ok is true only when a licence came back, even
    /// though the till is now enrolled.
    /// </summary>
    private EnrolResult Store(string serverUrl, JsonElement root, string doneWord)
    {
        var token = Str(root, "device_token");
        if (string.IsNullOrEmpty(token) || !root.TryGetProperty("identity", out var identity))
            return new EnrolResult(false, "The server did not return a device token.", null, null);

        WriteString(ServerUrlKey, serverUrl);

        // If the secret cannot be stored, the server address written just before stays in place.
        if (!_engine.MachineSetSecret(TokenKey, token))
            return new EnrolResult(false, $"Could not store the device token on this machine: {_engine.GetLastError()}", null, null);

        WriteString(IdentityKey, identity.GetRawText());

        var licence = Str(root, LicenceKey);
        WriteString(LicenceKey, licence ?? "");

        // GetProperty throws when "tenant_id" is missing. ConnectAsync's general catch turns that
        // into a failed result.
        var tenantId   = identity.GetProperty("tenant_id").GetInt32();
        var tenantName = Str(identity, "tenant_name") ?? "";
        var storeId    = identity.TryGetProperty("store_id", out var sid) && sid.ValueKind == JsonValueKind.Number
            ? sid.GetInt32() : 0;
        var storeNum   = Str(identity, "store_number") ?? "";

        _engine.SetIdentity(tenantId, tenantName, storeId, storeNum);

        var registerNumber = Str(identity, "register_number") ?? "";
        // Only register numbers 1 to 254 are applied. A missing or non-numeric value leaves the
        // engine's number as it is, but it still shows in the message.
        if (int.TryParse(registerNumber, out var n) && n is >= 1 and <= 254
            && _engine.RegisterNumber != n)
        {
            _engine.SetRegisterNumber(n);
        }

        ApplyTicketSeries(identity);

        // The licence is optional: a till whose account has no active subscription is
        // still enrolled, and the cashier must be able to see that in the same dialog
        // that says it worked.
        Evaluate();
        var message = licence is null
            ? $"{doneWord}, but no licence was issued: {Str(root, "licence_error") ?? "unknown reason"}"
            : $"{doneWord} as register {registerNumber} of {tenantName}.";
        return new EnrolResult(licence != null, message, tenantName, registerNumber);
    }

    /// <summary>
    /// 429 and 5xx replies get fixed wording. Anything else is read as a validation body whose keys
    /// are split into form-field errors and general text.
    /// </summary>
    private static EnrolResult Refused(HttpResponseMessage res, JsonElement root)
    {
        var status = (int)res.StatusCode;
        if (status == 429)
        {
            // Uses Retry-After only when it is given as a delta of at least 90 seconds. A
            // 200-second wait becomes "in about 4 minutes". A date value or a shorter delta gives
            // "in a few minutes".
            var when = res.Headers.RetryAfter?.Delta is { TotalMinutes: >= 1.5 } wait
                ? $"in about {Math.Ceiling(wait.TotalMinutes)} minutes"
                : "in a few minutes";
            return new EnrolResult(false, $"Too many attempts from this network. Try again {when}.", null, null);
        }
        if (status >= 500)
            return new EnrolResult(false, $"GarmeTo had a problem on its side (HTTP {status}). Try again in a minute.", null, null);

        var fieldErrors = new Dictionary<string, string>();
        var general = new List<string>();
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in root.EnumerateObject())
            {
                // "detail" is used whole for the message below, and "registers" is not error text.
                if (p.Name is "detail" or "registers") continue;
                var text = Messages(p.Value);
                if (text.Length == 0) continue;
                if (Array.IndexOf(FormFields, p.Name) >= 0) fieldErrors[p.Name] = text;
                else general.Add(text);
            }
        }

        List<RegisterChoice>? registers = null;
        // The register list is read only on 409, which is the reply that asks the user to pick a
        // register for SignInAsync's registerId.
        if (status == 409 && root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("registers", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            // register_number may arrive as a number or a string. in_use is true only when
            // explicitly true. covered is true unless explicitly false.
            registers = list.EnumerateArray().Select(r => new RegisterChoice(
                Int(r, "id"),
                Str(r, "name") ?? "",
                !r.TryGetProperty("register_number", out var number) ? ""
                    : number.ValueKind == JsonValueKind.Number ? number.GetRawText() : number.GetString() ?? "",
                r.TryGetProperty("in_use", out var inUse) && inUse.ValueKind == JsonValueKind.True,
                !r.TryGetProperty("covered", out var covered) || covered.ValueKind != JsonValueKind.False)).ToList();
        }

        // Priority is detail, then general text joined, then a pointer to the field errors, then
        // the bare status. For example, a body with only {"email":["Taken."]} gives "Check the
        // details below."
        var message = Str(root, "detail")
            ?? (general.Count > 0 ? string.Join(" ", general) : null)
            ?? (fieldErrors.Count > 0 ? "Check the details below." : null)
            ?? $"Refused by the server (HTTP {status}).";
        return new EnrolResult(false, message, null, null)
        {
            FieldErrors = fieldErrors,
            Registers = registers,
            Status = status,
        };
    }

    /// Flattens a validation value (a string, a list of them, or nested maps) into one line.
    private static string Messages(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Array  => string.Join(" ", v.EnumerateArray().Select(Messages).Where(s => s.Length > 0)),
        JsonValueKind.Object => string.Join(" ", v.EnumerateObject().Select(p => Messages(p.Value)).Where(s => s.Length > 0)),
        _ => "",
    };

    /// <summary>
    /// Blank or malformed text becomes an empty object, so every Str lookup returns null. Refused
    /// then falls back to the status text.
    /// </summary>
    private static JsonDocument ParseOrEmpty(string body)
    {
        try
        {
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        }
        catch (JsonException)
        {
            return JsonDocument.Parse("{}");
        }
    }

    /// <summary>
    /// Missing or non-numeric fields read as 0, so a series without "block" is ignored. For
    /// example, base 1000, block 500 and next 1200 is applied, while next 1000 is not.
    /// </summary>
    private void ApplyTicketSeries(JsonElement identity)
    {
        if (identity.ValueKind != JsonValueKind.Object
            || !identity.TryGetProperty("ticket_series", out var series)
            || series.ValueKind != JsonValueKind.Object)
            return;

        var seriesBase = Int(series, "base");
        var block      = Int(series, "block");
        var next       = Int(series, "next");
        if (block <= 0 || next <= seriesBase) return;
        _engine.SetTicketSeries(seriesBase, block, next);
    }

    /// A stored identity without a ticket series asks the server again regardless of licence age.
    private bool AwaitingTicketSeries
        => !(ReadString(IdentityKey)?.Contains("\"ticket_series\"", StringComparison.Ordinal) ?? false);

    // ---------- licence maintenance ----------

    /// Re-issues the licence if the one on hand is getting old. Offline tills simply
    /// keep the licence they have.
    public async Task RenewIfDueAsync(CancellationToken ct = default)
    {
        // Throttles before checking age. The attempt time is recorded before the request, so
        // failed or offline tries also wait 30 minutes. Grace, Expired or Tampered states always
        // retry once the throttle allows it.
        if (!IsEnrolled || string.IsNullOrEmpty(ServerUrl)) return;

        var now = DateTimeOffset.UtcNow;
        if (now - _lastRenewAttempt < TimeSpan.FromMinutes(30)) return;
        if (!AwaitingTicketSeries && Claims is { } claims
            && now - claims.IssuedAt < RenewAfter && State == LicenceState.Valid)
            return;

        _lastRenewAttempt = now;
        try
        {
            // The "Device" authorization scheme carries the stored token. If the token vanished
            // since the check above, the header carries only the scheme word.
            using var request = new HttpRequestMessage(HttpMethod.Get, ServerUrl + "/api/v1/pos/sync/licence/");
            request.Headers.Add("Authorization", "Device " + DeviceToken);
            using var res = await _http.SendAsync(request, ct);

            var reply = await res.Content.ReadAsStringAsync(ct);
            // A non-JSON reply throws here and ends in the catch, leaving the stored licence and
            // identity untouched.
            using var outcome = JsonDocument.Parse(string.IsNullOrWhiteSpace(reply) ? "{}" : reply);
            var licence = Str(outcome.RootElement, LicenceKey);

            // A 402 reply still carries a current identity, so identity and ticket series are
            // refreshed even when no licence is issued.
            if ((res.IsSuccessStatusCode || res.StatusCode == HttpStatusCode.PaymentRequired)
                && outcome.RootElement.TryGetProperty("identity", out var identity)
                && identity.ValueKind == JsonValueKind.Object)
            {
                WriteString(IdentityKey, identity.GetRawText());
                ApplyTicketSeries(identity);
            }

            if (res.IsSuccessStatusCode && !string.IsNullOrEmpty(licence))
            {
                WriteString(LicenceKey, licence);
                Evaluate();
                return;
            }

            // On 402 the state is left alone and only the message changes. The till keeps its
            // current licence until it lapses.
            if (res.StatusCode == HttpStatusCode.PaymentRequired)
            {
                StateMessage = Str(outcome.RootElement, "licence_error") ?? StateMessage;
                Changed?.Invoke();
            }
        }
        catch (Exception)
        {
            // offline — keep what we have
        }
    }

    // ---------- token verification ----------

    private static string VerifyingKeyPem() => PublicKeyPem;

    /// <summary>
    /// Checks in order: three segments, an RS256 header, the signature over the ASCII bytes of the
    /// header, a dot and the payload, then issuer and audience. Each failure throws, which Evaluate
    /// turns into Tampered.
    /// </summary>
    private static LicenceClaims Verify(string jws)
    {
        var parts = jws.Split('.');
        if (parts.Length != 3) throw new FormatException("not a JWS");
        if (Str(JsonDocument.Parse(B64Url(parts[0])).RootElement, "alg") != "RS256")
            throw new FormatException("unexpected algorithm");

        using var rsa = RSA.Create();
        rsa.ImportFromPem(VerifyingKeyPem());
        var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (!rsa.VerifyData(signed, B64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("signature does not verify");

        var payload = JsonDocument.Parse(B64Url(parts[1])).RootElement;
        if (Str(payload, "iss") != Issuer) throw new FormatException("wrong issuer");

        // "aud" may be a single string or an array, and only the array's first entry is compared.
        var audience = payload.TryGetProperty("aud", out var aud)
            ? aud.ValueKind == JsonValueKind.Array ? aud[0].GetString() : aud.GetString()
            : null;
        if (audience != Audience) throw new FormatException("wrong audience");

        // Non-string entries in "features" are dropped. Integer claims that are missing read as 0,
        // and a missing history_days stays null.
        string[] features = payload.TryGetProperty("features", out var f) && f.ValueKind == JsonValueKind.Array
            ? f.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray()
            : [];
        int? historyDays = payload.TryGetProperty("history_days", out var h) && h.ValueKind == JsonValueKind.Number
            ? h.GetInt32()
            : null;

        return new LicenceClaims(
            Int(payload, "tenant_id"),
            Str(payload, "tenant_slug") ?? "",
            Str(payload, "tenant_name") ?? "",
            Int(payload, "store_id"),
            Str(payload, "store_number") ?? "",
            Int(payload, "register_id"),
            Str(payload, "register_number") ?? "",
            Str(payload, "plan") ?? "",
            Int(payload, "max_registers"),
            Str(payload, "billing_status") ?? "",
            DateTimeOffset.FromUnixTimeSeconds(payload.GetProperty("iat").GetInt64()),
            DateTimeOffset.FromUnixTimeSeconds(payload.GetProperty("exp").GetInt64()),
            Str(payload, "tier") ?? "",
            features,
            historyDays);
    }

    /// <summary>
    /// Setting the same state and message again does not raise Changed.
    /// </summary>
    private void Set(LicenceState state, string message)
    {
        var changed = state != State || message != StateMessage;
        State = state;
        StateMessage = message;
        if (changed) Changed?.Invoke();
    }

    // ---------- helpers ----------

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Missing or non-numeric values give 0, which callers treat as absent.
    /// </summary>
    private static int Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>
    /// Turns base64url into standard base64 and restores the padding. For example, a 6-character
    /// segment gets (4 − 2) % 4 = 2 "=" signs, and an 8-character one gets none.
    /// </summary>
    private static byte[] B64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Hashes machine name, domain, processor count and processor identifier with SHA-256. It keeps
    /// the first 32 of the 64 hex digits, in lower case. The same inputs always give the same
    /// value.
    /// </summary>
    private static string MachineFingerprint()
    {
        var raw = Environment.MachineName + "|" + Environment.UserDomainName + "|" +
                  Environment.ProcessorCount.ToString() + "|" +
                  Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 32).ToLowerInvariant();
    }

    /// <summary>
    /// Reports three version parts, such as 1.4.2, or "0.0.0" when the assembly has no version.
    /// </summary>
    private static string AppVersion()
        => typeof(LicenceService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Outside Windows it prefers the device's manufacturer and model. It falls back to the machine
    /// name when those are empty or reading them throws.
    /// </summary>
    private static string MachineName()
    {
        if (OperatingSystem.IsWindows()) return Environment.MachineName;
        try
        {
            var device = DeviceInfo.Current;
            var name = (device.Manufacturer + " " + device.Model).Trim();
            return name.Length > 0 ? name : Environment.MachineName;
        }
        catch
        {
            return Environment.MachineName;
        }
    }

    /// <summary>
    /// Mac Catalyst is reported as "ios", and every other platform as "windows".
    /// </summary>
    public static string PlatformName()
    {
        if (OperatingSystem.IsAndroid()) return "android";
        if (OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst()) return "ios";
        return "windows";
    }

    private string? ReadString(string name) => _engine.MachineGet(name);

    /// <summary>
    /// Throws on a failed write, so callers such as Store stop partway rather than carry on with
    /// partial configuration.
    /// </summary>
    private void WriteString(string name, string value)
    {
        if (!_engine.MachineSet(name, value))
            throw new InvalidOperationException("Could not write the machine configuration: " + _engine.GetLastError());
    }

    /// The token from the engine's secret store; a token left in the registry by an
    /// older build is moved there on first read.
    private string? ReadDeviceToken()
    {
        // A stored token is returned at once. The registry is consulted only when the secret store
        // has none.
        var token = _engine.MachineGetSecret(TokenKey);
        if (token != null) return token;

        token = ReadLegacyToken();
        // When the move into the secret store fails, null is returned, so the till reads as not
        // enrolled.
        if (token != null && _engine.MachineSetSecret(TokenKey, token)) return token;
        return null;
    }

    private static string? ReadLegacyToken()
    {
        // Tries the machine hive first, then the user hive. A missing key, an empty value or bad
        // base64 moves on to the next hive.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var key = hive.OpenSubKey(LegacyRegistryPath);
                if (key?.GetValue(TokenKey) is not string sealedToken || sealedToken.Length == 0) continue;
                // Unseals with machine scope and the legacy entropy. The token must have been
                // sealed on this machine with the same entropy.
                var plain = ProtectedData.Unprotect(Convert.FromBase64String(sealedToken), LegacyEntropy,
                    DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                // unreadable in this hive — try the next one
            }
        }
        return null;
    }

    /// <summary>
    /// Message is always set for display. TenantName and RegisterNumber are set only by Store.
    /// </summary>
    public sealed record EnrolResult(bool Ok, string Message, string? TenantName, string? RegisterNumber)
    {
        /// <summary>
        /// Empty unless Refused found keys that match FormFields.
        /// </summary>
        public IReadOnlyDictionary<string, string> FieldErrors { get; init; } = new Dictionary<string, string>();
        /// <summary>
        /// Only set by Refused on a 409 reply with a "registers" array.
        /// </summary>
        public IReadOnlyList<RegisterChoice>? Registers { get; init; }
        /// <summary>
        /// The HTTP status of a refusal. It stays 0 for results built anywhere else, including
        /// timeouts and bad addresses.
        /// </summary>
        public int Status { get; init; }
    }
}
