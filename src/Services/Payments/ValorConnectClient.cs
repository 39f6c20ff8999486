using System.Globalization;
using System.Text;
using System.Text.Json;
using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Services.Payments;

/// <summary>
/// Card payments on this register's Valor terminal through the Valor Connect cloud. Every request
/// is one synchronous POST to the cloud, which wakes the terminal and answers with the decision.
/// The settings are this machine's <c>valor.*</c> keys and secrets: written by Register Setup under
/// the local override, otherwise by Back Office's device config. The cloud's address is
/// <c>valor.base_url</c> in either environment.
/// </summary>
public sealed class ValorConnectClient : ICardTerminal, IDisposable
{
    /// <summary>Longer than the longest customer wait Register Setup allows (300 seconds).</summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(330) };
    readonly PosEngine _engine;
    /// <summary>The open batch each terminal last answered with: an older batch has settled.</summary>
    readonly Dictionary<string, int> _openBatch = new();

    public ValorConnectClient(PosEngine engine) => _engine = engine;

    string Get(string key) => (_engine.MachineGet(key) ?? "").Trim();
    string Secret(string key) => (_engine.MachineGetSecret(key) ?? "").Trim();

    public bool IsConfigured => MissingSetting().Length == 0;

    /// <summary>Some Valor setting is on this machine, whether or not it is complete.</summary>
    public bool HasSettings =>
        Get("valor.epi").Length > 0 || Secret("valor.appid").Length > 0 || Secret("valor.appkey").Length > 0
        || Secret("valor.channel_id").Length > 0;

    /// <summary>The first setting the terminal still needs; empty when none is missing.</summary>
    public string MissingSetting() =>
        Get("valor.epi").Length == 0 ? "EPI"
        : Secret("valor.appid").Length == 0 ? "APP ID"
        : Secret("valor.appkey").Length == 0 ? "APP Key"
        : Secret("valor.channel_id").Length == 0 ? "Channel ID"
        : Get("valor.base_url").Length == 0 ? "Valor address"
        : Environment == "production" && Secret("valor.isv").Length == 0 ? "ISV certificate ID"
        : "";

    /// <summary>Why the last request to the cloud failed; null after one that got an answer.</summary>
    public string? LastProblem { get; private set; }

    public string? Label => Get("valor.label") is { Length: > 0 } label ? label : null;
    public string Epi => Get("valor.epi");
    public string Environment => Get("valor.environment") == "production" ? "production" : "staging";
    public int? CustomerTimeout => int.TryParse(Get("valor.customer_timeout"), out var s) ? s : null;

    /// <summary>While on, Back Office's device config is not applied on this till.</summary>
    public bool LocalOverride => Get("valor.local_override") == "1";

    public void SetLocalOverride(bool on)
    {
        if (on) _engine.MachineSet("valor.local_override", "1");
        else _engine.MachineDelete("valor.local_override");
    }

    static readonly string[] SettingKeys = ["valor.epi", "valor.environment", "valor.base_url", "valor.customer_timeout",
        "valor.label", "valor.appid", "valor.appkey", "valor.channel_id", "valor.isv"];

    /// <summary>Removes every Valor setting and ends the local override; the settlement record stays.</summary>
    public void ClearSettings()
    {
        foreach (var key in SettingKeys) _engine.MachineDelete(key);
        SetLocalOverride(false);
    }

    /// <summary>When, for how much and which batch this till last settled, kept as "when|amount|batch|epi".</summary>
    public (DateTime, double, string)? LastSettlement
    {
        get
        {
            var parts = Get("valor.last_settlement").Split('|');
            if (parts.Length < 3 || !DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
                return null;
            return (when, double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ? a : 0, parts[2]);
        }
    }

    /// <summary>
    /// Takes the register's terminal from Back Office's device config. A config without an EPI
    /// removes the terminal. The answer starts "Valor terminal" or "no Valor" when it is applied.
    /// </summary>
    public string ApplyBackofficeConfig(JsonElement config)
    {
        if (LocalOverride) return "local Valor settings in use; Back Office's are not applied";
        string Field(string name) => config.ValueKind == JsonValueKind.Object && config.TryGetProperty(name, out var v)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "").Trim()
            : "";
        var epi = Field("epi");
        if (epi.Length == 0)
        {
            foreach (var key in SettingKeys) _engine.MachineDelete(key);
            return "no Valor terminal for this register";
        }
        var ok = true;
        foreach (var (key, name) in new[] { ("valor.epi", "epi"), ("valor.environment", "environment"), ("valor.base_url", "base_url"),
                     ("valor.customer_timeout", "customer_timeout"), ("valor.label", "label") })
            if (Field(name) is { Length: > 0 } value) ok &= _engine.MachineSet(key, value);
            else _engine.MachineDelete(key);
        foreach (var (key, name) in new[] { ("valor.appid", "app_id"), ("valor.appkey", "app_key"), ("valor.channel_id", "channel_id"), ("valor.isv", "isv") })
            if (Field(name) is { Length: > 0 } value) ok &= _engine.MachineSetSecret(key, value);
        if (!ok) return "could not store the Valor settings: " + _engine.GetLastError();
        return $"Valor terminal {Label ?? epi} ({Environment})" + (IsConfigured ? "" : $", {MissingSetting()} missing");
    }

    /// <summary>Asks the terminal, through the cloud, whether it is there; nothing is charged.</summary>
    public async Task<(bool ok, string message)> TestConnectionAsync()
    {
        var r = await SendAsync("STATUS", new(), CancellationToken.None);
        if (r.Root is not { } root) return (false, r.Problem!);
        return Approved(root)
            ? (true, $"Valor terminal {Epi} answered: batch {Str(root, "batch_no")} is open with {Str(root, "count")} transaction(s).")
            : (false, "The Valor terminal did not answer: " + Str(root, "msg"));
    }

    public bool PricesOnTerminal => true;
    public bool SupportsVoidRefund => true;
    public bool SupportsTipAdjust => true;
    public bool SupportsPreAuth => true;
    public bool SupportsSettlement => true;

    /// <summary>
    /// Closed only when certain: this till settled that batch or a later one on the same terminal,
    /// or the terminal has since answered from a later batch.
    /// </summary>
    public bool BatchClosed(string terminalId, string batchNo)
    {
        terminalId = (terminalId ?? "").Trim();
        if (terminalId.Length == 0 || !int.TryParse((batchNo ?? "").Trim(), out var batch)) return false;
        var settled = Get("valor.last_settlement").Split('|');
        if (settled.Length == 4 && settled[3] == terminalId && int.TryParse(settled[2], out var last) && batch <= last)
            return true;
        lock (_openBatch) return _openBatch.TryGetValue(terminalId, out var open) && batch < open;
    }

    public async Task<CardChargeResult> ChargeAsync(double amount, int ticketId, bool askTip, Action<string> onStatus,
        CancellationToken ct, bool debit = false, double tip = 0)
    {
        onStatus?.Invoke("Present the card on the Valor terminal…");
        return await CardAsync("SALE", new() { ["amount"] = Money(amount), ["tip"] = Money(tip), ["ask_tip"] = askTip && tip <= 0,
            ["product"] = debit ? "Debit" : "Credit", ["invoice"] = ticketId.ToString(CultureInfo.InvariantCulture) }, ct);
    }

    public Task<CardChargeResult> VoidAsync(string transNo, string lastFour, Action<string> onStatus, CancellationToken ct)
    {
        onStatus?.Invoke("Voiding on the Valor terminal…");
        return CardAsync("VOID", new() { ["tran_no"] = (transNo ?? "").Trim(), ["last_four"] = (lastFour ?? "").Trim() }, ct);
    }

    public Task<CardChargeResult> RefundAsync(double amount, int ticketId, bool debit, Action<string> onStatus, CancellationToken ct)
    {
        onStatus?.Invoke("Present the card on the Valor terminal for the refund…");
        return CardAsync("REFUND", new() { ["amount"] = Money(amount), ["product"] = debit ? "Debit.Refund" : "Credit.Refund",
            ["invoice"] = ticketId.ToString(CultureInfo.InvariantCulture) }, ct);
    }

    public Task<CardChargeResult> TipAdjustAsync(string transNo, string lastFour, double tip, Action<string> onStatus, CancellationToken ct)
    {
        onStatus?.Invoke("Adding the tip on the Valor terminal…");
        return CardAsync("TIPADJ", new() { ["tran_no"] = (transNo ?? "").Trim(), ["last_four"] = (lastFour ?? "").Trim(), ["tip"] = Money(tip) }, ct);
    }

    public Task<CardChargeResult> PreAuthAsync(double amount, int ticketId, Action<string> onStatus, CancellationToken ct)
    {
        onStatus?.Invoke("Present the card on the Valor terminal to hold it…");
        return CardAsync("AUTH", new() { ["amount"] = Money(amount), ["invoice"] = ticketId.ToString(CultureInfo.InvariantCulture) }, ct);
    }

    /// <summary>A hold is completed as a tip adjust with qualifier "AP"; the answer carries a new TransNo.</summary>
    public Task<CardChargeResult> CompleteAsync(string transNo, string lastFour, double amount, double tip, int ticketId,
        Action<string> onStatus, CancellationToken ct)
    {
        onStatus?.Invoke("Charging the card on hold…");
        return CardAsync("TIPADJ", new() { ["qualifier"] = "AP", ["tran_no"] = (transNo ?? "").Trim(), ["last_four"] = (lastFour ?? "").Trim(),
            ["amount"] = Money(amount), ["tip"] = Money(tip), ["invoice"] = ticketId.ToString(CultureInfo.InvariantCulture) }, ct);
    }

    /// <summary>
    /// The batch close ".ZB". Settled only once the answer carries the terminal's status 16; a
    /// 200 without it (the terminal did not answer) is a failure.
    /// </summary>
    public async Task<SettlementResult> SettleAsync(Action<string> onStatus, CancellationToken ct = default)
    {
        onStatus?.Invoke("Closing the batch on the Valor terminal…");
        var r = await SendAsync(".ZB", new(), ct);
        if (r.Root is not { } root) return new SettlementResult(false, false, 0, "", r.Problem!);
        if (!Approved(root) || Str(root, "state") != "16")
            return new SettlementResult(false, false, 0, "", "The batch was not settled: " + Str(root, "msg"));
        var batch = Str(root, "batch_no");
        var amount = Dbl(root, "amount");
        var count = (int)Dbl(root, "count");
        if (count == 0) return new SettlementResult(true, false, 0, batch, $"Nothing to settle: batch {batch} has no card payments.");
        _engine.MachineSet("valor.last_settlement", string.Join('|', DateTime.Now.ToString("s", CultureInfo.InvariantCulture),
            Money(amount), batch, Epi));
        TillLog.Write("card", $"Valor batch {batch} settled: {count} transaction(s), {amount:F2}");
        return new SettlementResult(true, true, amount, batch, $"Batch {batch} settled: {count} transaction(s), {amount:C}.");
    }

    async Task<CardChargeResult> CardAsync(string request, Dictionary<string, object> fields, CancellationToken ct)
    {
        var r = await SendAsync(request, fields, ct);
        if (r.Root is not { } root) return Fail(r.Problem!);
        if (!Approved(root)) return Fail(Str(root, "msg") is { Length: > 0 } m ? m : "Declined");
        return new CardChargeResult(true, Dbl(root, "amount"), Dbl(root, "tip"), Str(root, "card_type"), Str(root, "last_four"),
            Str(root, "auth_code"), Str(root, "msg") is { Length: > 0 } msg ? msg : "APPROVED")
        {
            TerminalPriced = true,
            Adjustment = Dbl(root, "surcharge"),
            AdjustmentLabel = Str(root, "surcharge_label"),
            Processor = "valor",
            CardType = Str(root, "product"),
            EntryMode = Str(root, "entry_mode"),
            Reference = Str(root, "rrn"),
            EmvAid = Str(root, "aid"),
            EmvTvr = Str(root, "tvr"),
            EmvTsi = Str(root, "tsi"),
            TerminalId = Str(root, "tid"),
            BatchNo = Str(root, "batch_no"),
            TransNo = Str(root, "tran_no"),
            Token = Str(root, "token"),
        };
    }

    /// <summary>One request to the cloud; a parsed answer, or why there is none.</summary>
    async Task<(JsonElement? Root, string? Problem)> SendAsync(string request, Dictionary<string, object> fields, CancellationToken ct)
    {
        if (!IsConfigured) return (null, $"The Valor terminal is not set up: {MissingSetting()} is missing.");
        fields["request"] = request;
        fields["epi"] = Epi;
        fields["appid"] = Secret("valor.appid");
        fields["appkey"] = Secret("valor.appkey");
        fields["channel_id"] = Secret("valor.channel_id");
        fields["isv"] = Secret("valor.isv");
        if (CustomerTimeout is int wait) fields["timeout"] = wait;
        var url = Get("valor.base_url");
        try
        {
            using var res = await _http.PostAsync(url, new StringContent(JsonSerializer.Serialize(fields), Encoding.UTF8, "application/json"), ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            if (!res.IsSuccessStatusCode)
                return (null, LastProblem = $"Valor answered HTTP {(int)res.StatusCode}: {text[..Math.Min(200, text.Length)]}");
            var root = JsonDocument.Parse(text).RootElement;
            LastProblem = null;
            // Every answer names the terminal's open batch; anything older has settled.
            if (int.TryParse(Str(root, "open_batch"), out var open) && Str(root, "tid") is { Length: > 0 } tid)
                lock (_openBatch) _openBatch[tid] = open;
            return (root, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return (null, "Cancelled at the till. Check the terminal before trying again.");
        }
        catch (Exception ex)
        {
            TillLog.Write("card", $"Valor {request} to {url} failed: {ex.Message}");
            return (null, LastProblem = "Could not reach the Valor cloud: " + ex.Message);
        }
    }

    static bool Approved(JsonElement root) => Str(root, "error_no") == "00";

    static CardChargeResult Fail(string message) => new(false, 0, 0, "", "", "", message);

    static string Money(double v) => v.ToString("F2", CultureInfo.InvariantCulture);

    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            _ => "",
        } : "";

    static double Dbl(JsonElement e, string name) =>
        double.TryParse(Str(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    public void Dispose() => _http.Dispose();
}
