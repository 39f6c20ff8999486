/*
 * Runs card sales through a back-office server, with the till posting a start request and then
 * polling that sale's record until it reaches a final status. Every request goes through
 * SendAsync, which picks the server and the Authorization header from the enrolment state: the
 * device token for an enrolled till, otherwise a bearer token fetched lazily by SignInAsync using
 * credentials read once from a JSON file beside the database. The access token and loaded
 * configuration are kept on the instance and reused across calls. Interface members other than the
 * charge return fixed refusals.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.Licensing;

namespace GarmeTo.POS.Services.Payments;

/// <summary>
/// Card terminal backed by the back-office: the till only asks it to run a
/// sale and polls the verdict. One <see cref="ChargeAsync"/> call, approved
/// or not; everything else on <see cref="ICardTerminal"/> (void, refund, tab
/// hold, tip adjust, settlement) answers with a message that the job belongs
/// to Back Office.
///
/// An enrolled till authenticates with its device token. <c>backoffice-sync.json</c>
/// is consulted only as the pre-enrolment fallback.
/// </summary>
public sealed class StripeTerminalClient : ICardTerminal, IDisposable
{
    /// <summary>
    /// One client serves sign-in, start, poll and cancel calls; the 20-second timeout applies to
    /// each request, and a timed-out request comes back from SendAsync as null rather than as an
    /// exception.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    readonly PosEngine _engine;
    readonly LicenceService _licence;
    SyncConfig? _config;          // pre-enrolment fallback
    /// <summary>
    /// Set before the file is read, so a missing or malformed file is tried only once per instance,
    /// and a file added later is not seen.
    /// </summary>
    bool _configLoaded;
    /// <summary>
    /// Null until SignInAsync succeeds; SendAsync clears it on a 401 so the next attempt signs in
    /// again.
    /// </summary>
    string? _accessToken;         // access token from the configured account

    /// <summary>Poll cadence against the back-office.</summary>
    const int PollMs = 1500;

    public StripeTerminalClient(PosEngine engine, LicenceService licence)
    {
        _engine = engine;
        _licence = licence;
    }

    public bool PricesOnTerminal => false;

    /// <summary>An enrolled till sends its device token to its own server.</summary>
    bool Enrolled => _licence.IsEnrolled && !string.IsNullOrEmpty(_licence.ServerUrl);

    public bool IsConfigured
    {
        // Reading this property triggers the one-time config load.
        get { EnsureConfig(); return Enrolled || _config != null; }
    }

    void EnsureConfig()
    {
        if (_configLoaded) return;
        _configLoaded = true;
        // The file sits in the database's directory, or in the current directory when DbPath has
        // none.
        var path = Path.Combine(Path.GetDirectoryName(_engine.DbPath) ?? ".", "backoffice-sync.json");
        if (!File.Exists(path)) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // A missing property or a null string makes this throw, so the catch leaves _config
            // null and the till counts as not configured.
            _config = new SyncConfig(
                root.GetProperty("url").GetString()!.TrimEnd('/'),
                root.GetProperty("email").GetString()!,
                root.GetProperty("password").GetString()!,
                root.GetProperty("register").GetString()!);
        }
        catch { /* malformed file: treated as not configured */ }
    }

    /// <summary>
    /// Runs the charge on the backoffice and polls until a verdict. On an
    /// approval <c>Reference</c> carries the Stripe PaymentIntent id.
    /// </summary>
    /// <param name="debit">Ignored: the back-office sale always performs the
    /// same reader charge.</param>
    /// <param name="tip">Folded into the amount sent — Stripe Terminal takes
    /// the total, not a line item.</param>
    public async Task<CardChargeResult> ChargeAsync(double amount, int ticketId, bool askTip,
                                                    Action<string>? onStatus, CancellationToken ct,
                                                    bool debit = false, double tip = 0)
    {
        // Example: amount 20 and tip 3 charge 23 with askTip false and tip 0, so the inner call
        // cannot recurse again. If it is approved and the server reports no tip, Tips is set to 3
        // on the result.
        if (tip > 0)
        {
            var withTip = await ChargeAsync(amount + tip, ticketId, false, onStatus, ct, debit);
            return withTip.Approved && withTip.Tips <= 0 ? withTip with { Tips = tip } : withTip;
        }

        EnsureConfig();
        if (!Enrolled && _config == null)
            return Fail("Card payments are not set up on this till (not enrolled).");

        onStatus?.Invoke("Contacting the card reader…");
        // The amount is sent in invariant two-decimal form, so 23 becomes "23.00". Register is
        // empty whenever no config file was loaded.
        var start = await SendAsync(HttpMethod.Post, "/api/v1/pos/sync/card/start/", new
        {
            amount = amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
            ask_tip = askTip,
            register = _config?.Register ?? "",
            ticket_id = ticketId.ToString(System.Globalization.CultureInfo.InvariantCulture),
        }, ct);
        // Null covers network errors, a failed sign-in and a second 401.
        if (start == null) return Fail("Could not reach the backoffice to start the card payment.");

        int id;
        try
        {
            var root = start.RootElement;
            // A reply carrying "detail" and no "id" is an error body. SendAsync parses non-401
            // error statuses like successes, so they end up here.
            if (root.TryGetProperty("detail", out var detail) && !root.TryGetProperty("id", out _))
                return Fail(detail.GetString() ?? "Card payment refused.");
            id = root.GetProperty("id").GetInt32();
            var status = root.GetProperty("status").GetString() ?? "pending";
            if (status == "failed")
                return Fail(Str(root, "failure_message", "Reader unavailable"), id);
        }
        finally { start.Dispose(); }

        onStatus?.Invoke("Present card on the reader…");
        while (true)
        {
            // A cancel during the delay or during the poll request sends the cancel call below.
            JsonDocument? poll;
            try
            {
                // The delay comes first, so the first poll goes out 1.5 s after the start call.
                await Task.Delay(PollMs, ct);
                poll = await SendAsync(HttpMethod.Get, $"/api/v1/pos/sync/card/{id}/", null, ct);
            }
            catch (OperationCanceledException)
            {
                // Best-effort cancel; its answer is not checked.
                var cancelled = await SendAsync(HttpMethod.Post, $"/api/v1/pos/sync/card/{id}/cancel/",
                    new { }, CancellationToken.None);
                cancelled?.Dispose();
                return Fail("Card payment canceled.", id);
            }
            // An unreachable poll is not fatal; the loop keeps going until a final status or a
            // cancel.
            if (poll == null) continue;
            try
            {
                var root = poll.RootElement;
                var status = Str(root, "status", "pending");
                // Statuses not listed here, such as "pending", keep the loop polling without a new
                // status message.
                switch (status)
                {
                    case "succeeded":
                        // Amount and tip come from the server's record rather than the request, so
                        // any tip taken on the reader is included.
                        return new CardChargeResult(true, Dbl(root, "amount"), Dbl(root, "tip_amount"),
                            Str(root, "card_brand", ""), Str(root, "last_four", ""), Str(root, "auth_code", ""),
                            "APPROVED", id)
                        {
                            Processor = "stripe",
                            EntryMode = Str(root, "read_method", "").Replace("_", " ").ToUpperInvariant(),
                            Reference = Str(root, "payment_intent_id", ""),
                        };
                    case "failed":
                        return Fail(Str(root, "failure_message", "Card declined"), id);
                    case "canceled":
                    // A refunded record is reported to the till the same way as a cancel.
                    case "refunded":
                        return Fail("Card payment canceled.", id);
                    case "processing":
                        onStatus?.Invoke("Processing…");
                        break;
                }
            }
            finally { poll.Dispose(); }
        }
    }

    /// <summary>
    /// Zero amounts and empty card fields, with the message in the slot that holds "APPROVED" on
    /// success. The id is kept when the back-office record exists.
    /// </summary>
    static CardChargeResult Fail(string message, int? id = null)
        => new(false, 0, 0, "", "", "", message, id);

    /// <summary>
    /// Only a JSON string counts; a missing property, a null or any other kind gives the fallback.
    /// </summary>
    static string Str(JsonElement e, string name, string fallback)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;

    /// <summary>
    /// Takes a JSON number directly, or parses a numeric string with invariant culture ("12.50"
    /// gives 12.5). Anything else gives 0.
    /// </summary>
    static double Dbl(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble()
           : e.TryGetProperty(name, out var s) && s.ValueKind == JsonValueKind.String
             && double.TryParse(s.GetString(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>Enrolled: the device token. Pre-enrolment: the configured account.</summary>
    async Task<JsonDocument?> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // There are two attempts so that a 401 on the first can sign in again and retry once. A
        // second 401 leaves the loop and returns null.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Only pre-enrolment tills sign in, and only when no token is held.
            if (!Enrolled && _accessToken == null && !await SignInAsync(ct)) return null;
            try
            {
                var baseUrl = Enrolled ? _licence.ServerUrl! : _config!.Url;
                using var req = new HttpRequestMessage(method, baseUrl + path);
                // The scheme is "Device" with the licence token when enrolled, otherwise "Bearer"
                // with the signed-in token.
                req.Headers.Add("Authorization", Enrolled ? $"Device {_licence.DeviceToken}" : $"Bearer {_accessToken}");
                if (body != null)
                    req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using var res = await _http.SendAsync(req, ct);
                // On an enrolled till this retries once with the same device token.
                if (res.StatusCode == HttpStatusCode.Unauthorized) { _accessToken = null; continue; }
                var text = await res.Content.ReadAsStringAsync(ct);
                // An empty body is turned into "{}" so callers always get a document to read.
                return string.IsNullOrWhiteSpace(text)
                    ? JsonDocument.Parse("{}")
                    : JsonDocument.Parse(text);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return null; }
        }
        return null;
    }

    async Task<bool> SignInAsync(CancellationToken ct)
    {
        try
        {
            // The configured email is sent in the username field.
            using var res = await _http.PostAsync(_config!.Url + "/api/v1/auth/login/", new StringContent(
                JsonSerializer.Serialize(new { username = _config.Email, password = _config.Password }),
                Encoding.UTF8, "application/json"), ct);
            if (!res.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            // A reply without tokens.access throws into the catch and counts as a failed sign-in.
            _accessToken = doc.RootElement.GetProperty("tokens").GetProperty("access").GetString();
            return _accessToken != null;
        }
        catch { return false; }
    }

    public bool SupportsVoidRefund => false;

    /// <summary>
    /// Always false, since this reader keeps no batches on the till.
    /// </summary>
    public bool BatchClosed(string terminalId, string batchNo) => false;

    public bool SupportsSettlement => false;

    public Task<SettlementResult> SettleAsync(Action<string>? onStatus, CancellationToken ct)
        => Task.FromResult(new SettlementResult(false, false, 0, "",
            "This card reader settles itself; nothing to do from the till."));

    public Task<CardChargeResult> VoidAsync(string transNo, string lastFour,
                                            Action<string>? onStatus, CancellationToken ct)
        => Task.FromResult(Fail("Void this card payment from Back Office."));

    public Task<CardChargeResult> RefundAsync(double amount, int ticketId, bool debit,
                                              Action<string>? onStatus, CancellationToken ct)
        => Task.FromResult(Fail("Refund this card payment from Back Office."));

    public bool SupportsPreAuth => false;

    public Task<CardChargeResult> PreAuthAsync(double amount, int ticketId,
                                               Action<string>? onStatus, CancellationToken ct)
        => Task.FromResult(Fail("This card reader cannot hold a card for a tab."));

    public Task<CardChargeResult> CompleteAsync(string transNo, string lastFour, double amount, double tip,
                                                int ticketId, Action<string>? onStatus, CancellationToken ct)
        => Task.FromResult(Fail("This card reader cannot charge a card hold."));

    public bool SupportsTipAdjust => false;

    public Task<CardChargeResult> TipAdjustAsync(string transNo, string lastFour, double tip,
                                                 Action<string>? onStatus, CancellationToken ct)
        => Task.FromResult(Fail("This card reader cannot add a tip after the sale."));

    /// <summary>
    /// Releases the shared client; no request can be made afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();

    sealed record SyncConfig(string Url, string Email, string Password, string Register);
}
