// Stand-in for the Valor Connect cloud and its terminal: keeps each EPI's sales, holds, completions, voids, refunds, tip adjusts and batches.
using System.Globalization;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5130");
var app = builder.Build();
var cloud = new Cloud();

// The till's one endpoint: a request by name, answered when the terminal has decided.
app.MapPost("/", async (HttpRequest req) =>
{
    using var doc = await JsonDocument.ParseAsync(req.Body);
    return Results.Json(cloud.Handle(doc.RootElement));
});
// The customer at the terminal: the card (and tip) the next sale, hold or refund is presented with.
app.MapPost("/terminal/{epi}/present", (string epi, Card card) => { cloud.Present(epi, card); return Results.Ok(); });
// What the terminal holds, as its batch report.
app.MapGet("/terminal/{epi}", (string epi) => Results.Json(cloud.Report(epi)));
app.Run();

record Card(string Brand = "VISA", string LastFour = "1111", double Tip = 0, bool Decline = false);

class Txn
{
    public int TranNo, Batch;
    public string Type = "", Product = "", Rrn = "", Auth = "";
    public double Amount, Tip;
    public Card Card = new();
    public bool Voided, Completed;
}

class Terminal
{
    public int Batch = 1, NextTran = 1;
    public List<Txn> Txns = new();
    public Queue<Card> Presented = new();
}

class Cloud
{
    readonly Dictionary<string, Terminal> _terminals = new();
    readonly Random _random = new();

    Terminal Of(string epi)
    {
        if (!_terminals.TryGetValue(epi, out var t)) _terminals[epi] = t = new Terminal();
        return t;
    }

    public void Present(string epi, Card card) { lock (_terminals) Of(epi).Presented.Enqueue(card); }

    public object Report(string epi)
    {
        lock (_terminals)
        {
            var t = Of(epi);
            return new
            {
                open_batch = t.Batch,
                txns = t.Txns.Select(x => new { tran_no = x.TranNo, batch = x.Batch, type = x.Type, amount = x.Amount, tip = x.Tip,
                    last_four = x.Card.LastFour, voided = x.Voided, completed = x.Completed }),
            };
        }
    }

    public Dictionary<string, object> Handle(JsonElement req)
    {
        string S(string n) => req.TryGetProperty(n, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText()) : "";
        double D(string n) => double.TryParse(S(n), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? Math.Round(d, 2) : 0;
        var epi = S("epi");
        if (epi.Length != 10 || epi[0] != '2' || !epi.All(char.IsDigit) || new[] { "appid", "appkey", "channel_id" }.Any(k => S(k).Length != 32))
            return Error(epi, 0, "AU", "Invalid EPI or app credentials");
        lock (_terminals)
        {
            var t = Of(epi);
            var open = t.Txns.Where(x => x.Batch == t.Batch).ToList();
            Dictionary<string, object> Answer(Txn x, double amount) => Reply(epi, t, x, amount);
            switch (S("request"))
            {
                case "STATUS":
                    return Ok(epi, t, new() { ["batch_no"] = t.Batch, ["count"] = open.Count, ["msg"] = "READY" });
                case "SALE" or "AUTH" or "REFUND":
                {
                    var card = t.Presented.Count > 0 ? t.Presented.Dequeue() : new Card();
                    if (card.Decline) return Error(epi, t.Batch, "05", "DECLINED");
                    var amount = D("amount");
                    if (amount <= 0) return Error(epi, t.Batch, "13", "Invalid amount");
                    var tip = S("request") == "SALE" ? (S("ask_tip") == "true" ? card.Tip : D("tip")) : 0;
                    var x = New(t, S("request"), amount, tip, card, S("product"));
                    return Answer(x, x.Amount + x.Tip);
                }
                case "TIPADJ" when S("qualifier") == "AP":
                {
                    var hold = Find(open, S("tran_no"), S("last_four"), c => c.Type == "AUTH" && !c.Completed);
                    if (hold == null) return Error(epi, t.Batch, "25", "No Transaction found to complete");
                    if (D("amount") <= 0 || D("amount") > hold.Amount) return Error(epi, t.Batch, "13", "Amount is more than the hold");
                    hold.Completed = true;
                    var x = New(t, "COMPLETION", D("amount"), D("tip"), hold.Card, hold.Product);
                    return Answer(x, x.Amount + x.Tip);
                }
                case "TIPADJ":
                {
                    var sale = Find(open, S("tran_no"), S("last_four"), c => c.Type is "SALE" or "COMPLETION");
                    if (sale == null) return Error(epi, t.Batch, "25", "No Transaction found to adjust");
                    sale.Tip = D("tip");
                    return Answer(sale, sale.Amount + sale.Tip);
                }
                case "VOID":
                {
                    var x = Find(open, S("tran_no"), S("last_four"), c => !(c.Type == "AUTH" && c.Completed));
                    if (x == null) return Error(epi, t.Batch, "25", "No Transaction found to void");
                    x.Voided = true;
                    return Answer(x, x.Amount + x.Tip);
                }
                case ".ZB":
                {
                    var live = open.Where(x => !x.Voided && x.Type != "AUTH").ToList();
                    var total = live.Sum(x => (x.Type == "REFUND" ? -1 : 1) * (x.Amount + x.Tip));
                    var closed = t.Batch;
                    // An empty batch stays open: closing it again is harmless.
                    if (open.Count > 0) t.Batch++;
                    return Ok(epi, t, new() { ["state"] = 16, ["batch_no"] = closed, ["count"] = live.Count,
                        ["amount"] = Math.Round(total, 2), ["msg"] = "Batch closed" });
                }
                default:
                    return Error(epi, t.Batch, "12", "Unknown request " + S("request"));
            }
        }
    }

    Txn New(Terminal t, string type, double amount, double tip, Card card, string product)
    {
        var x = new Txn { TranNo = t.NextTran++, Batch = t.Batch, Type = type, Amount = amount, Tip = tip, Card = card,
            Product = product, Rrn = _random.NextInt64(100000000000, 999999999999).ToString(), Auth = _random.Next(100000, 999999).ToString() };
        t.Txns.Add(x);
        return x;
    }

    /// <summary>By transaction number, or else the newest on the card; never one already voided or out of the open batch.</summary>
    static Txn? Find(List<Txn> open, string tranNo, string lastFour, Func<Txn, bool> fits) =>
        open.LastOrDefault(x => !x.Voided && fits(x)
            && (tranNo.Length > 0 ? int.TryParse(tranNo, out var n) && x.TranNo == n : lastFour.Length > 0)
            && (lastFour.Length == 0 || x.Card.LastFour == lastFour));

    static Dictionary<string, object> Reply(string epi, Terminal t, Txn x, double amount) => Ok(epi, t, new()
    {
        ["msg"] = "APPROVED", ["batch_no"] = x.Batch, ["tran_no"] = x.TranNo, ["amount"] = Math.Round(amount, 2), ["tip"] = x.Tip,
        ["surcharge"] = 0, ["card_type"] = x.Card.Brand, ["last_four"] = x.Card.LastFour, ["product"] = x.Product,
        ["auth_code"] = x.Auth, ["rrn"] = x.Rrn, ["entry_mode"] = "CHIP", ["aid"] = "A0000000031010", ["tvr"] = "0000000000",
        ["tsi"] = "E800", ["token"] = $"{epi}-{x.TranNo}",
    });

    static Dictionary<string, object> Ok(string epi, Terminal t, Dictionary<string, object> fields)
    {
        fields["error_no"] = "00";
        fields["tid"] = epi;
        fields["open_batch"] = t.Batch;
        return fields;
    }

    static Dictionary<string, object> Error(string epi, int batch, string code, string msg) =>
        new() { ["error_no"] = code, ["msg"] = msg, ["tid"] = epi, ["open_batch"] = batch };
}
