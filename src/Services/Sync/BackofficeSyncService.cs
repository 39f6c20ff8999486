using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.Licensing;
using GarmeTo.POS.Services.Payments;

namespace GarmeTo.POS.Services.Sync;

/// <summary>
/// Pushes the till's recent day data up to Back Office on a timer: settled tickets with
/// payments and item lines, garmeto, day closes, drawer movements, future orders,
/// till config, time punches and PIN changes. Also pulls catalog and terminal settings,
/// builds inbound online orders and uploads queued item barcodes.
///
/// Only runs in native mode, and only once the till is enrolled or a sync file is
/// present — otherwise it quietly does nothing.
/// </summary>
public sealed class BackofficeSyncService : IDisposable
{
    public enum BarcodePush
    {
        Stored,     // Back Office now has it
        Refused,    // Back Office said no
        Unrecorded, // could not reach, or the server failed: retry later
    }

    private readonly PosEngine _engine;
    private readonly LicenceService _licence;
    private readonly ValorConnectClient _valor;
    private readonly InboundOrderBuilder _orders;
    private readonly List<object> _orderEvents = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// The catalog pull has a longer timeout than the regular sync requests.
    /// </summary>
    private readonly HttpClient _catalogHttp = new() { Timeout = TimeSpan.FromMinutes(5) };

    public string LastResult { get; private set; } = "not started";
    public string LastCatchUp { get; private set; } = "";
    public string PlanNotice { get; private set; } = "";
    public string LastOnlineOrder { get; private set; } = "";
    public int OnlineOrdersBuilt { get; private set; }
    DateTime _lastCatalogPull = DateTime.MinValue;
    public string LastCatalog { get; private set; } = "not pulled";
    string _lastLoggedSync = "";
    public string LastTerminal { get; private set; } = "not pulled";
    public BackofficeSyncService(PosEngine engine, LicenceService licence, ValorConnectClient valor)
    { _engine = engine; _licence = licence; _valor = valor; _orders = new InboundOrderBuilder(engine); }

    /// <summary>True once the till is enrolled: it speaks for itself with the Back
    /// Office-issued Device token, no shared service login involved.</summary>
    bool Enrolled => _licence.IsEnrolled && !string.IsNullOrEmpty(_licence.ServerUrl);
    string AuthHeader => Enrolled ? $"Device {_licence.DeviceToken}" : $"Bearer {_accessToken}";
    string BaseUrl => Enrolled ? _licence.ServerUrl! : _config!.Url;

    // ---- backoffice-sync.json -------------------------------------------------

    sealed record SyncConfig(string Url, string Email, string Password, string Register, int Days, int IntervalSeconds);

    int _pollSeconds;
    static readonly TimeSpan UnconfiguredRecheck = TimeSpan.FromSeconds(15);
    static readonly TimeSpan CatalogPullEvery = TimeSpan.FromSeconds(120);
    Timer? _timer;
    SyncConfig? _config;
    string? _accessToken;
    int _running;
    int _resendFrom;
    int _pinStampInFlight;

    public void Start()
    {
        if (_timer is not null) return;
        TryLoadConfig();
        _pollSeconds = _config?.IntervalSeconds ?? (int)UnconfiguredRecheck.TotalSeconds;
        // The first tick comes 5 seconds after start. Without a sync file the till rechecks every
        // 15 seconds, and TickAsync switches to the configured interval once the file loads.
        _timer = new Timer(_ => _ = TickAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(_pollSeconds));
    }

    /// <summary>One tick of the background poll: load the sync file first if it is not
    /// loaded yet, so the till does not need a restart to pick it up.</summary>
    async Task TickAsync()
    {
        if (_config is null)
        {
            if (!TryLoadConfig()) return;
            SetPoll(_config.IntervalSeconds);
        }
        await SyncOnceAsync();
    }

    bool TryLoadConfig()
    {
        if (_config is not null) return true;
        var path = Path.Combine(Path.GetDirectoryName(_engine.DbPath) ?? ".", "backoffice-sync.json");
        // Not enrolled and no sync file: nothing to do yet; the next tick looks again.
        if (!File.Exists(path) && !Enrolled)
        {
            LastResult = "disabled (not enrolled, no backoffice-sync.json)";
            return false;
        }
        try
        {
            // An enrolled till with no file gets defaults: the licence server URL, a 7-day window
            // and a 120-second interval. Its empty credentials are never used, because enrolled
            // requests use the Device token.
            if (!File.Exists(path)) _config = new SyncConfig(_licence.ServerUrl!, "", "", "", 7, 120);
            else
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var r = doc.RootElement;
                _config = new SyncConfig(
                    r.GetProperty("url").GetString()!.TrimEnd('/'),
                    r.GetProperty("email").GetString()!,
                    r.GetProperty("password").GetString()!,
                    r.GetProperty("register").GetString()!,
                    r.TryGetProperty("days", out var d) ? d.GetInt32() : 7,
                    r.TryGetProperty("intervalSeconds", out var s) ? s.GetInt32() : 120);
            }
        }
        catch (Exception ex)
        {
            // A bad file leaves the service unconfigured, and the next tick tries it again.
            _config = null;
            LastResult = $"disabled (bad backoffice-sync.json: {ex.Message})";
            return false;
        }
        LastResult = "waiting for the first sync";
        return true;
    }

    void SetPoll(int seconds)
    {
        // Zero or negative values are ignored, which is how a 0 from the server keeps the current
        // interval. Before Start creates the timer, nothing changes.
        if (seconds <= 0 || seconds == _pollSeconds || _timer is null) return;
        _pollSeconds = seconds;
        _timer.Change(TimeSpan.FromSeconds(seconds), TimeSpan.FromSeconds(seconds));
    }

    /// <summary>The catalog version this till is running, or "" if it never pulled one.</summary>
    public string CatalogVersion => _engine.GetConfig("catalog_version");

    /// <summary>Run one sync right now (the Settings "Sync now" button). Always pulls
    /// the catalog fresh, regardless of the version.</summary>
    public async Task<string> SyncNowAsync()
    {
        if (_config is null && TryLoadConfig()) SetPoll(_config.IntervalSeconds);
        await SyncOnceAsync(forceCatalog: true);
        return $"Push: {LastResult} | Catalog: {LastCatalog}";
    }

    /// <summary>One cycle: push settled tickets of the retention window + the garmeto
    /// + drawer movements + the future book + till config up to Back Office for this
    /// register; then, on the slow lane, pull any catalog edits from Back Office.</summary>
    public async Task SyncOnceAsync(bool forceCatalog = false)
    {
        if (_config is null || !_engine.IsNativeMode) return;
        // Only one sync cycle runs at a time: the timer, "Sync now" and a slow previous tick can
        // overlap, and a second caller returns at once rather than waiting or queueing.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            await _licence.RenewIfDueAsync();
            var payload = BuildPayload();
            var outcome = await PostAsync(payload);
            // A stale cached sign-in (401): drop it, sign in once, retry immediately so
            // a Back Office restart does not cost a whole interval of upload time.
            if (outcome is null) { _accessToken = null; outcome = await PostAsync(payload); }
            LastResult = outcome ?? "push failed";
            // The PIN changes in this push are confirmed: move the mark past them.
            if (outcome is not null && outcome.StartsWith("synced") && _pinStampInFlight > 0)
            {
                _engine.SetConfig("pin_pushed_at", _pinStampInFlight.ToString());
                _pinStampInFlight = 0;
            }
            // A catch-up runs only after a confirmed normal push, because that answer is where
            // resend_from comes from. _resendFrom is rewritten by every PostAsync, including the
            // catch-up pages.
            if (outcome is not null && outcome.StartsWith("synced") && _resendFrom > 0)
            {
                LastCatchUp = await CatchUpAsync(_resendFrom);
                TillLog.Write("sync", LastCatchUp);
            }
            await FlushBarcodeOutboxAsync();
            // The catalog and terminal pulls run at most every 120 seconds unless forced. The
            // stamp is set before pulling, so a failed pull also waits for the next slot.
            if (forceCatalog || DateTime.UtcNow - _lastCatalogPull >= CatalogPullEvery)
            {
                _lastCatalogPull = DateTime.UtcNow;
                LastCatalog = await PullCatalogAsync(forceCatalog);
                LastTerminal = await PullTerminalAsync();
                var line = $"catalog: {LastCatalog}; terminal: {LastTerminal}";
                if (line != _lastLoggedSync) { _lastLoggedSync = line; TillLog.Write("sync", line); }
            }
        }
        catch (Exception ex) { LastResult = $"error: {ex.Message}"; }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    // ---- message builder ------------------------------------------------------

    object BuildPayload()
    {
        // bizDates[0] is the newest business day, and the future-book filter below depends on it.
        // With Days at 0 the list is empty, and indexing it throws.
        var bizDates = RecentBusinessDates().ToList();

        // Pay-type names once for the whole payload.
        var payNames = _engine.GetPayTypes().ToDictionary(p => p.PayType, p => (p.Description ?? "").TrimEnd('\0'));
        var tickets = new List<object>();
        var futureBook = _engine.GetFutureOrders();
        var futureIds = futureBook.Select(f => f.TicketId).ToHashSet();
        var rollHour = Math.Clamp(_engine.GetConfigInt("day_roll_hour", 4), 0, 23);
        var storeDatabase = _engine.StoreDatabase;
        var ownRegister = _engine.RegisterNumber;

        /// Ticket/payment stamps are Unix epoch seconds; the business day starts at the
        /// configured roll hour, so anything before it still belongs to the previous day.
        int? StampToLocalDate(int stamp)
        {
            if (stamp <= 0) return null;
            var local = DateTimeOffset.FromUnixTimeSeconds(stamp).LocalDateTime;
            // Before the roll hour, a stamp counts toward the previous day. With a roll hour of 4,
            // 02:30 on 2024-03-10 gives 20240309.
            if (local.Hour < rollHour) local = local.AddDays(-1);
            return local.Year * 10000 + local.Month * 100 + local.Day;
        }

        int? ResolveRegisterId(int ticketId)
        {
            // On a shared postgres store, tickets may come from other registers, so each one is
            // looked up. Otherwise every ticket belongs to this register. Zero or a negative value
            // goes out as null.
            var reg = storeDatabase == "postgres" ? _engine.GetTicketRegister(ticketId) : ownRegister;
            return reg > 0 ? reg : null;
        }

        foreach (var t in bizDates.SelectMany(d => _engine.GetTicketsByDate(d))
                     .Concat(futureBook.Where(f => f.FutureDate > bizDates[0])
                            .Select(f => _engine.GetTicket(f.TicketId)) // above the window: still backed up
                            .Where(t => t.HasValue && t.Value.DateCreated > bizDates[0])
                            .Select(t => t!.Value)))
        {
            tickets.Add(new
            {
                i = t.TicketId, n = t.TicketNumber,
                regId = ResolveRegisterId(t.TicketId),
                d = t.DateCreated, tm = t.TimeCreated, ts = t.TimeStamp,
                sub = t.SubTotal, tax = t.Tax, disc = t.TotalDiscounts, ded = t.TotalDeductions,
                adj = t.PaymentAdjustment, paid = t.Paid, v = t.Voided, fut = futureIds.Contains(t.TicketId),
                pay = _engine.GetTicketPayments(t.TicketId).Select(p => new
                {
                    i = p.PaymentId, type = p.PayType,
                    name = payNames.TryGetValue(p.PayType, out var nm) ? nm : $"Pay type {p.PayType}",
                    amt = p.Amount, tip = p.Tips, chg = p.ChangeGiven,
                    adj = p.Adjustment,
                    isRef = p.IsRefund != 0, refOf = p.RefundOf,
                    refundReason = (p.RefundReason ?? "").TrimEnd('\0'),
                    tenderedAtUtc = StampToLocalDate(p.TenderTime),
                    refundedAtUtc = p.IsRefund != 0 ? StampToLocalDate(p.TenderTime) : (int?)null,
                }).ToList(),
                lines = _engine.GetTicketItems(t.TicketId).Select(i => new
                {
                    id = i.ItemId, parent = i.ItemParent, num = i.ItemNumber,
                    desc = (i.Description ?? "").TrimEnd('\0'),
                    qty = i.Quantity,
                    unit = i.Quantity != 0 ? Math.Round(i.SubTotal / i.Quantity, 2) : i.GrossPrice,
                    sub = i.SubTotal, tax = i.Tax, disc = i.Discounts, ded = i.Deductions,
                    v = i.Voided, seat = i.SeatNumber, payer = i.Payer, so = i.Sequence,
                }).ToList(),
            });
        }
        var eodCloses = new List<object>();
        var garmeTo = new List<object>();
        foreach (var d in RecentBusinessDates())
        {
            foreach (var e in _engine.GetGarmeToEntries(d))
                garmeTo.Add(new { cd = (int)e.CashDate, cl = (int)e.CashLine,
                    cc = (e.CashCode ?? "").TrimEnd('\0'), par = (int)e.Parent, amt = e.DetailAmount,
                    desc = (e.Description ?? "").TrimEnd('\0'), so = (int)e.Sequence, sub = (int)e.DetailNo });
            // Days the till has already closed.
            var val = _engine.EodValidate(d);
            if (val is { AlreadyClosed: not 0 }) eodCloses.Add(new { day = d });
        }
        var drawers = new List<object>();
        foreach (var d in RecentBusinessDates())
        {
            InteropDrawerExpected? mine = null;
            foreach (var ev in _engine.GetRegisterDrawer(0, d))
            {
                // Action 1 rows are never sent. Only action 6 rows carry an expected amount and a
                // counted-minus-expected difference.
                if (ev.Action == 1) continue;
                if (ev.Action == 6 && mine is null) mine = _engine.GetDrawerExpected(d, 0);
                var exp = ev.Action == 6 ? _engine.GetDrawerExpected(d, ev.RegisterId) : null;
                drawers.Add(new { i = ev.RowId, reg = ev.RegisterId, act = ev.Action, amt = ev.Amount,
                    d = ev.Date, tm = ev.Time,
                    // The employee as Back Office knows them.
                    bo = ev.EmployeeId > 0 ? _engine.GetEmployeeBackofficeId(ev.EmployeeId) : 0,
                    expected = exp?.Expected, diff = exp is null ? (double?)null : exp.Value.Counted - exp.Value.Expected });
            }
        }
        var futureOrders = futureBook.Select(f => new { ticketId = f.TicketId,
            regId = ResolveRegisterId(f.TicketId), enteredDate = f.DateEntered,
            enteredTime = f.TimeEntered, processed = f.Processed, extraTime = f.ExtraTime }).ToList();

        // The till's settings.
        var configEntries = _engine.GetConfigEntries().Select(c => new
        { key = (c.Key ?? "").TrimEnd('\0'), value = (c.Value ?? "").TrimEnd('\0'),
          desc = (c.Description ?? "").TrimEnd('\0') }).ToList();

        // Time clock: the punches of the recent business dates plus the deletions among
        // them; employees go by their Back Office id, looked up once each.
        var boIds = new Dictionary<int, int>();
        // Each local employee id is looked up in Back Office only once per payload. Later punches
        // reuse the cached id.
        int Bo(int localId) => boIds.TryGetValue(localId, out var b) ? b : boIds[localId] = _engine.GetEmployeeBackofficeId(localId);
        var punches = new List<object>();
        var punchDates = RecentBusinessDates().ToList();
        foreach (var d in punchDates)
            foreach (var p in _engine.GetTimePunches(d))
                punches.Add(new { id = p.Id, emp = Bo(p.EmployeeId), job = p.JobCode,
                    worked = p.DateWorked, @in = p.TimeIn, @out = p.TimeOut, tips = p.Tips, gp = 0 });
        // punchDates runs from newest to oldest, so Last() is the oldest day and First() is the
        // newest. Both calls need at least one day, which means Days must be 1 or more.
        var punchDeletes = _engine.GetTimePunchChanges(punchDates.Last(), punchDates.First())
            .Where(c => (c.ChangeType ?? "").TrimEnd('\0') == "delete")
            .Select(c => c.PunchId).Distinct().ToList();

        // The manager-PIN ledger rows Back Office has not confirmed yet — the till
        // advances the mark only on a "synced" answer.
        var pinPushed = _engine.GetConfigInt("pin_pushed_at", 0);
        var pinChanges = _engine.GetPinChanges(pinPushed);
        // The highest ChangedAt among the unconfirmed rows becomes the new mark once the push is
        // confirmed; with no rows it is 0, and the mark is left alone.
        _pinStampInFlight = pinChanges.Count > 0 ? pinChanges.Max(c => c.ChangedAt) : 0;
        var pinRows = pinChanges.Select(c => new
        {
            emp = c.BackofficeId, hash = (c.PinHash ?? "").TrimEnd('\0'),
            salt = (c.PinSalt ?? "").TrimEnd('\0'), iterations = c.PinIterations, changedAt = c.ChangedAt,
        }).ToList();

        List<object> orderEvents;
        // A copy is taken under the lock. PostAsync clears and refills the shared list while this
        // payload is still being sent.
        lock (_orderEvents) orderEvents = _orderEvents.ToList();
        return new { register = _config!.Register, storeDatabase, payments = tickets, garmeTo, eodCloses,
            drawers, futureOrders, configEntries, punches, punchDeletes,
            pinChanges = pinRows, inboundOrders = orderEvents };
    }

    static DateTime FromYmd(int ymd) => new(ymd / 10000, ymd / 100 % 100, ymd % 100);
    static int ToYmd(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

    /// <summary>The server asked for a resend from an older day: push the days before the
    /// current window one at a time, then one normal push marked with resent_from.</summary>
    int _catchUpNextDay;
    List<int>? _windowOverride;

    async Task<string> CatchUpAsync(int resendFrom)
    {
        var bizDates = RecentBusinessDates().ToList();
        var stop = FromYmd(bizDates[^1]);
        // The catch-up also stops at the first push that is not confirmed, and reports the day it
        // paused on.
        DateTime day;
        // This resumes at the later of the requested day and the saved next day, so an interrupted
        // catch-up does not send its confirmed days twice. An unreadable yyyymmdd value, such as a
        // zero month, throws here.
        try { day = FromYmd(Math.Max(resendFrom, _catchUpNextDay)); }
        catch (ArgumentOutOfRangeException) { return "catch-up: the server sent a date this till cannot read"; }
        int sent = 0;
        try
        {
            // The stop is the oldest day of the normal window. Older days are pushed one per
            // request, and the window itself goes out in the final push.
            while (day < stop)
            {
                // While this is set, every RecentBusinessDates call in BuildPayload yields only
                // this day: tickets, garmeto, drawers and punches alike.
                _windowOverride = [ToYmd(day)];
                var result = await PostAsync(BuildPayload());
                if (result is null || !result.StartsWith("synced"))
                    return $"catch-up paused at {day:yyyy-MM-dd}: {result ?? "push failed"}";
                // Persist only on a real sync, so an interrupted session repeats its
                // last page rather than skipping unsent days.
                _catchUpNextDay = ToYmd(day.AddDays(1));
                sent++;
                day = day.AddDays(1);
            }
        }
        finally { _windowOverride = null; }
        // After the pages, one normal bounded push, marked with resent_from.
        var overlap = System.Text.Json.JsonSerializer.SerializeToNode(BuildPayload())!.AsObject();
        overlap["resent_from"] = resendFrom;
        var final = await PostAsync(overlap);
        if (final is null || !final.StartsWith("synced"))
            return $"catch-up: older days sent, not yet confirmed: {final ?? "push failed"}";
        // The resume point resets only after the marked final push is confirmed. Until then, the
        // next catch-up continues from the saved day.
        _catchUpNextDay = 0;
        return $"caught up from {FromYmd(resendFrom):yyyy-MM-dd} ({sent} older day{(sent == 1 ? "" : "s")} resent)";
    }

    IEnumerable<int> RecentBusinessDates()
    {
        // A catch-up page: a specific run of days instead of the rolling window.
        if (_windowOverride is not null)
        {
            foreach (var b in _windowOverride) yield return b;
            yield break;
        }
        var bd = _engine.GetBusinessDateAsDate();
        for (int i = 0; i < _config!.Days; i++)
        {
            var d = bd.AddDays(-i);
            yield return d.Year * 10000 + d.Month * 100 + d.Day;
        }
    }

    async Task<string?> PostAsync(object payload)
    {
        if (!Enrolled)
        {
            if (_accessToken == null && !await SignInAsync()) return "sign-in failed";
        }
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/v1/pos/sync/desktop/");
        req.Headers.Add("Authorization", AuthHeader);
        req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var res = await _http.SendAsync(req);
        if (res.StatusCode == HttpStatusCode.Unauthorized) return null; // re-login once
        var text = await res.Content.ReadAsStringAsync();
        // A lapsed plan (402): nothing crosses the wire, and the reason surfaces in
        // the till's Settings.
        if (res.StatusCode == HttpStatusCode.PaymentRequired)
        {
            try
            {
                using var g = JsonDocument.Parse(text);
                if (g.RootElement.TryGetProperty("detail", out var det) && det.ValueKind == JsonValueKind.String)
                { PlanNotice = det.GetString() ?? ""; return $"not syncing: {PlanNotice}"; }
            }
            catch (JsonException) { }
        }
        // A 207 Multi-Status counts as an answer to parse, not as a failure. A 402 without a
        // readable detail also falls through to this point.
        if (!res.IsSuccessStatusCode && res.StatusCode != HttpStatusCode.MultiStatus)
            return $"HTTP {(int)res.StatusCode}: {Truncate(text)}";
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // Any response without a numeric resend_from resets it to 0. The catch-up runs only while
        // the latest answer asks for it.
        _resendFrom = root.TryGetProperty("resend_from", out var rf) && rf.ValueKind == JsonValueKind.Number ? rf.GetInt32() : 0;
        var planNotice = root.TryGetProperty("allowance_notice", out var an) && an.ValueKind == JsonValueKind.String ? an.GetString() ?? "" : "";
        if (planNotice != PlanNotice) { PlanNotice = planNotice; TillLog.Write("sync", planNotice.Length > 0 ? "plan notice: " + planNotice : "plan notice cleared"); }
        // Garmeto corrections made in Back Office: applied locally, then acknowledged
        // with the fixed days' rows.
        int balanceFixes = 0;
        var csFixed = new HashSet<int>();
        if (root.TryGetProperty("garmeto_pending", out var csp) && csp.ValueKind == JsonValueKind.Array)
            foreach (var e in csp.EnumerateArray())
            {
                var csDate = e.GetProperty("date").GetDouble();
                // Only entries that SaveGarmeToEntry accepts are counted. Their days are
                // collected so the acknowledgement sends the full current rows for each fixed day.
                if (_engine.SaveGarmeToEntry(csDate, e.GetProperty("cash_line").GetDouble(),
                        e.TryGetProperty("cash_code", out var csCd) ? csCd.GetString() ?? "" : "",
                        e.GetProperty("amount").GetDouble(),
                        e.TryGetProperty("parent", out var csPar) ? csPar.GetDouble() : 0,
                        e.TryGetProperty("sequence", out var csSq) ? csSq.GetDouble() : 0)) { balanceFixes++; csFixed.Add((int)csDate); }
            }
        if (balanceFixes > 0) await AcknowledgeAsync(csFixed);
        // Events in the payload just sent are dropped here. Only outcomes that failed to report in
        // this response stay behind for the next push.
        lock (_orderEvents) _orderEvents.Clear();
        int built = 0, skipped = 0;
        if (root.TryGetProperty("inbound_orders", out var inb) && inb.ValueKind == JsonValueKind.Array)
        {
            var outcomes = new List<InboundOrderBuilder.Outcome>();
            foreach (var o in inb.EnumerateArray())
            {
                var onlineOrder = _orders.Build(o);
                outcomes.Add(onlineOrder);
                if (onlineOrder.Status == "injected") { built++; OnlineOrdersBuilt++; } else skipped++;
                LastOnlineOrder = $"{onlineOrder.Status} {onlineOrder.OrderId[..Math.Min(8, onlineOrder.OrderId.Length)]} {onlineOrder.Detail}".Trim();
            }
            if (outcomes.Count > 0)
            {
                // Reported at once; whatever fails to report rides the next push.
                var events = outcomes.Select(x => x.ToEvent()).ToList();
                lock (_orderEvents) _orderEvents.AddRange(events);
                // On a failed report, the events stay queued and go out inside the next full
                // payload's inboundOrders.
                if (await ReportOrderEventsAsync(events))
                    lock (_orderEvents) foreach (var ev in events) _orderEvents.Remove(ev);
            }
        }
        // Adaptive cadence: the server may set the poll interval; 0/absent keeps the
        // configured one.
        if (root.TryGetProperty("inbound_orders_poll_s", out var pol) && pol.ValueKind == JsonValueKind.Number)
            SetPoll(pol.GetInt32());
        // Every successful response must contain created, updated, unchanged and failed. If one is
        // missing, an exception propagates and SyncOnceAsync reports "error".
        var msg = $"synced: {root.GetProperty("created").GetInt32()} created, {root.GetProperty("updated").GetInt32()} updated, " +
                  $"{root.GetProperty("unchanged").GetInt32()} unchanged, {root.GetProperty("failed").GetInt32()} failed; " +
                  $"{balanceFixes} phone edits applied";
        if (built + skipped > 0) msg += $"; online orders: {built} built, {skipped} failed";
        return msg;
    }

    async Task<bool> ReportOrderEventsAsync(List<object> events)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/v1/pos/sync/desktop/");
            req.Headers.Add("Authorization", AuthHeader);
            // Order outcomes ride their own leg: register, no payments, the events.
            req.Content = new StringContent(JsonSerializer.Serialize(new {
                register = _config!.Register,
                payments = new List<object>(), inboundOrders = events,
            }), Encoding.UTF8, "application/json");
            using var res = await _http.SendAsync(req);
            return res.IsSuccessStatusCode || res.StatusCode == HttpStatusCode.MultiStatus;
        }
        catch (Exception) { return false; /* transient: retried with the next sync */ }
    }

    /// <summary>Confirm locally applied garmeto corrections to Back Office by sending
    /// the current rows of the fixed days.</summary>
    async Task AcknowledgeAsync(IEnumerable<int> days)
    {
        var list = new List<object>();
        foreach (var d in days)
            foreach (var e in _engine.GetGarmeToEntries(d))
                list.Add(new { cd = (int)e.CashDate, cl = (int)e.CashLine,
                    cc = (e.CashCode ?? "").TrimEnd('\0'), par = (int)e.Parent, amt = e.DetailAmount,
                    desc = (e.Description ?? "").TrimEnd('\0'), so = (int)e.Sequence, sub = (int)e.DetailNo });
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/v1/pos/sync/desktop/");
        req.Headers.Add("Authorization", AuthHeader);
        req.Content = new StringContent(JsonSerializer.Serialize(new
        { register = _config!.Register, payments = new List<object>(), garmeTo = list }), Encoding.UTF8, "application/json");
        using var res = await _http.SendAsync(req);
    }

    // ---- item barcodes --------------------------------------------------------

    /// <summary>Queued barcodes: still to deliver, and refused by Back Office.</summary>
    public (int Pending, int Refused) BarcodeOutboxState
    {
        get
        {
            var rows = _engine.GetBarcodeOutbox();
            return (rows.Count(r => !r.IsRefused), rows.Count(r => r.IsRefused));
        }
    }

    /// <summary>Deliver the queued barcodes in order; stops at the first that cannot be
    /// recorded, so the rest wait for the next sync.</summary>
    public async Task<int> FlushBarcodeOutboxAsync()
    {
        if (!Enrolled) return 0;
        var pending = _engine.GetBarcodeOutbox().Where(r => !r.IsRefused).ToList();
        if (pending.Count == 0) return 0;
        int delivered = 0;
        // Barcodes go out in queue order. A refusal marks that row and moves on to the next one,
        // while an unreachable server or a server error stops the run so the rest wait.
        foreach (var row in pending)
        {
            var (result, message) = await PushItemBarcodeAsync(row.ItemNo, row.Barcode);
            switch (result)
            {
                case BarcodePush.Stored:
                    _engine.ClearBarcodeOutbox(row.ItemNo);
                    delivered++;
                    break;
                case BarcodePush.Refused:
                    _engine.FailBarcodeOutbox(row.ItemNo, message ?? "Back Office refused it.", true);
                    break;
                default:
                    _engine.FailBarcodeOutbox(row.ItemNo, message ?? "Could not reach Back Office.", false);
                    return delivered;
            }
        }
        return delivered;
    }

    /// <summary>Put the still-queued barcodes back on their items after a catalog pull.</summary>
    void ReapplyQueuedBarcodes()
    {
        foreach (var row in _engine.GetBarcodeOutbox().Where(r => !r.IsRefused))
            _engine.SetItemBarcode(row.ItemNo, row.Barcode);
    }

    public async Task<(BarcodePush Result, string? Message)> PushItemBarcodeAsync(int itemNo, string barcode)
    {
        if (!Enrolled) return (BarcodePush.Unrecorded, "This till is not enrolled with Back Office.");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/v1/pos/sync/item-barcode/");
            req.Headers.Add("Authorization", AuthHeader);
            req.Content = new StringContent(JsonSerializer.Serialize(new { itemNo, barcode = barcode ?? "" }), Encoding.UTF8, "application/json");
            using var res = await _http.SendAsync(req);
            if (res.IsSuccessStatusCode) return (BarcodePush.Stored, null);
            var text = await res.Content.ReadAsStringAsync();
            var code = (int)res.StatusCode;
            // Only a 4xx with a JSON detail counts as a refusal. Any other failure stays pending
            // and is retried.
            if (code >= 400 && code < 500)
            {
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    if (doc.RootElement.TryGetProperty("detail", out var detail))
                        return (BarcodePush.Refused, detail.GetString());
                }
                catch (JsonException) { }
            }
            return (BarcodePush.Unrecorded, $"Back Office did not store it (HTTP {(int)res.StatusCode}).");
        }
        catch (Exception) { return (BarcodePush.Unrecorded, "Could not reach Back Office."); }
    }

    // ---- catalog and terminal -------------------------------------------------

    async Task<string> PullCatalogAsync(bool force)
    {
        if (!Enrolled) return "not enrolled";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/v1/pos/sync/catalog/?profile=desktop");
            req.Headers.Add("Authorization", AuthHeader);
            using var res = await _catalogHttp.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode) return $"HTTP {(int)res.StatusCode}: {Truncate(text)}";
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // An unchanged, non-empty version skips the apply. A forced pull, or a server that
            // sends no version, always applies.
            if (!force && version.Length > 0 && version == CatalogVersion) return $"up to date ({version})";
            var (ok, detail) = CatalogApplier.Apply(_engine, root);
            TillLog.Write("sync", (ok ? "catalog " : "catalog apply FAILED: ") + detail + " (server version " + version + ")");
            // Applying the catalog can overwrite item barcodes, so the barcodes still queued are
            // put back until Back Office has stored them.
            if (ok) ReapplyQueuedBarcodes();
            return ok ? detail : "apply failed: " + detail;
        }
        catch (Exception ex)
        {
            TillLog.Write("sync", "catalog pull error: " + ex.Message);
            return "error: " + ex.Message;
        }
    }

    public async Task<string> PullTerminalNowAsync()
    {
        if (_config is null && TryLoadConfig()) SetPoll(_config.IntervalSeconds);
        LastTerminal = await PullTerminalAsync();
        return LastTerminal;
    }

    async Task<string> PullTerminalAsync()
    {
        if (_config is null) return "not set up";
        var path = "/api/v1/integrations/terminals/device-config/";
        if (!Enrolled) path += "?register=" + Uri.EscapeDataString(_config.Register);
        try
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (!Enrolled && _accessToken == null && !await SignInAsync()) return "sign-in failed";
                using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
                req.Headers.Add("Authorization", AuthHeader);
                using var res = await _http.SendAsync(req);
                // An enrolled till does not retry a 401, because its Device token is not refreshed
                // here. A signed-in till drops its token and tries one more time.
                if (res.StatusCode == HttpStatusCode.Unauthorized && !Enrolled) { _accessToken = null; continue; }
                var text = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode) return $"HTTP {(int)res.StatusCode}";
                using var doc = JsonDocument.Parse(text);
                return _valor.ApplyBackofficeConfig(doc.RootElement);
            }
            return "unauthorized";
        }
        catch (Exception ex) { return "error: " + ex.Message; }
    }

    async Task<bool> SignInAsync()
    {
        using var res = await _http.PostAsync(_config!.Url + "/api/v1/auth/login/",
            new StringContent(JsonSerializer.Serialize(new { email = _config.Email, password = _config.Password }), Encoding.UTF8, "application/json"));
        if (!res.IsSuccessStatusCode) return false;
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        _accessToken = doc.RootElement.GetProperty("tokens").GetProperty("access").GetString();
        return _accessToken != null;
    }

    static string Truncate(string s) => s.Length > 200 ? s.Substring(0, 200) : s;

    public void Dispose()
    {
        _timer?.Dispose();
        _http.Dispose();
        _catalogHttp.Dispose();
    }
}
