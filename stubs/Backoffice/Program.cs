// Stand-in for the back-office server the till talks to (it is the licence server too, and issues no licence): state in memory, 127.0.0.1 only.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5110";
foreach (var url in urls.Split(';'))
	if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Host != "127.0.0.1")
		throw new ArgumentException($"The back-office stand-in listens on 127.0.0.1 only, not {url}.");
builder.WebHost.UseUrls(urls);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var bo = new BackOffice();

// ---- enrolment, accounts and the licence (never issued) ----

app.MapPost("/api/v1/pos/enrol/", async (HttpRequest req) =>
{
	var body = await BackOffice.BodyAsync(req);
	lock (bo)
	{
		var code = BackOffice.Text(body, "code").ToUpperInvariant();
		if (!bo.Codes.Remove(code, out var pending) || pending.Expires < DateTime.UtcNow)
			return BackOffice.Refuse(400, new JsonObject { ["detail"] = "This enrolment code is unknown, used or expired." });
		return bo.Enrol(pending.Register, 200);
	}
});

app.MapPost("/api/v1/pos/account/signup/", async (HttpRequest req) =>
{
	var body = await BackOffice.BodyAsync(req);
	lock (bo)
	{
		var errors = new JsonObject();
		foreach (var field in new[] { "business_name", "first_name", "last_name", "email", "password" })
			if (BackOffice.Text(body, field).Length == 0) errors[field] = new JsonArray("This field may not be blank.");
		var email = BackOffice.Text(body, "email").ToLowerInvariant();
		if (email.Length > 0 && !email.Contains('@')) errors["email"] = new JsonArray("Enter a valid email address.");
		else if (bo.Accounts.ContainsKey(email)) errors["email"] = new JsonArray("An account with this email already exists.");
		if (errors["password"] is null && BackOffice.Text(body, "password").Length < 8)
			errors["password"] = new JsonArray("The password needs at least 8 characters.");
		if (errors.Count > 0) return BackOffice.Refuse(400, errors);
		var tenant = bo.NewTenant(BackOffice.Text(body, "business_name"));
		bo.Accounts[email] = new Account(email, BackOffice.Text(body, "password"), tenant);
		return bo.Enrol(bo.NewRegister(tenant, 0), 201);
	}
});

app.MapPost("/api/v1/pos/account/signin/", async (HttpRequest req) =>
{
	var body = await BackOffice.BodyAsync(req);
	lock (bo)
	{
		if (bo.SignIn(body) is not { } account) return BackOffice.Refuse(400, new JsonObject { ["detail"] = "The email or password is not right." });
		var registers = account.Tenant.Registers;
		Register? chosen = null;
		if (body?["register_id"] is JsonValue id)
		{
			chosen = registers.FirstOrDefault(r => r.Id == id.GetValue<int>());
			if (chosen is null) return BackOffice.Refuse(400, new JsonObject { ["detail"] = "That register is not on this account." });
		}
		else if (registers.All(r => r.Token is not null)) chosen = bo.NewRegister(account.Tenant, 0);
		else if (registers.Count == 1) chosen = registers[0];
		if (chosen is null)
			return BackOffice.Refuse(409, new JsonObject
			{
				["detail"] = "This account has several registers: choose the one this till is.",
				["registers"] = new JsonArray(registers.Select(r => (JsonNode)new JsonObject
				{
					["id"] = r.Id, ["name"] = r.Name, ["register_number"] = r.Number.ToString(), ["in_use"] = r.Token is not null, ["covered"] = true,
				}).ToArray()),
			});
		return bo.Enrol(chosen, 200);
	}
});

app.MapPost("/api/v1/auth/login/", async (HttpRequest req) =>
{
	var body = await BackOffice.BodyAsync(req);
	lock (bo)
	{
		if (bo.SignIn(body) is not { } account) return BackOffice.Refuse(401, new JsonObject { ["detail"] = "The email or password is not right." });
		var access = BackOffice.NewToken();
		bo.Access[access] = account;
		return Results.Json(new JsonObject { ["tokens"] = new JsonObject { ["access"] = access } });
	}
});

app.MapGet("/api/v1/pos/sync/licence/", (HttpRequest req) =>
{
	lock (bo)
		return bo.Device(req) is { } register
			? BackOffice.Refuse(402, new JsonObject { ["licence_error"] = BackOffice.LicenceError, ["identity"] = bo.Identity(register) })
			: BackOffice.Unauthorized();
});

// ---- desktop sync, catalog, barcodes, device config ----

app.MapPost("/api/v1/pos/sync/desktop/", async (HttpRequest req) =>
{
	var body = await BackOffice.BodyAsync(req);
	lock (bo)
		return bo.Caller(req, body) is not { } register ? BackOffice.Unauthorized()
			: body is JsonObject push ? Results.Json(bo.Push(register, push))
			: BackOffice.Refuse(400, new JsonObject { ["detail"] = "A push is a JSON object." });
});

app.MapGet("/api/v1/pos/sync/catalog/", (HttpRequest req) =>
{
	lock (bo)
	{
		if (bo.Device(req) is null) return BackOffice.Unauthorized();
		return bo.Catalog() is { } catalog
			? Results.Json(catalog)
			: BackOffice.Refuse(404, new JsonObject { ["detail"] = "No menu has been published on this back office yet." });
	}
});

app.MapPost("/api/v1/pos/sync/item-barcode/", async (HttpRequest req) =>
{
	var body = await BackOffice.BodyAsync(req);
	lock (bo)
	{
		if (bo.Device(req) is null) return BackOffice.Unauthorized();
		var item = body?["itemNo"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
		var barcode = BackOffice.Text(body, "barcode");
		if (item <= 0) return BackOffice.Refuse(400, new JsonObject { ["detail"] = "Which item? itemNo is missing." });
		var holder = barcode.Length == 0 ? 0 : bo.ItemWithBarcode(barcode);
		if (holder != 0 && holder != item)
			return BackOffice.Refuse(400, new JsonObject { ["detail"] = $"Barcode {barcode} is already on item {holder}." });
		bo.Barcodes[item] = barcode;
		bo.Revision++;
		return Results.Json(new JsonObject { ["itemNo"] = item, ["barcode"] = barcode });
	}
});

app.MapGet("/api/v1/integrations/terminals/device-config/", (HttpRequest req) =>
{
	lock (bo)
		return bo.Caller(req, null) is { } register
			? Results.Json(bo.DeviceConfigs.TryGetValue(register.Number, out var config) ? config.DeepClone() : new JsonObject())
			: BackOffice.Unauthorized();
});

// ---- card runs on the reader the back office drives ----

app.MapPost("/api/v1/pos/sync/card/start/", async (HttpRequest req) =>
{
	var body = await BackOffice.BodyAsync(req);
	lock (bo)
	{
		if (bo.Caller(req, body) is not { } register) return BackOffice.Unauthorized();
		if (!decimal.TryParse(BackOffice.Text(body, "amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
			return BackOffice.Refuse(400, new JsonObject { ["detail"] = "The amount must be more than zero." });
		var run = new CardRun(bo.CardRuns.Count + 1, register.Number, amount, BackOffice.Text(body, "ticket_id"));
		bo.CardRuns.Add(run);
		return Results.Json(run.Json());
	}
});

app.MapGet("/api/v1/pos/sync/card/{id:int}/", (HttpRequest req, int id) =>
{
	lock (bo)
	{
		if (bo.Caller(req, null) is null) return BackOffice.Unauthorized();
		if (bo.CardRuns.ElementAtOrDefault(id - 1) is not { } run)
			return BackOffice.Refuse(404, new JsonObject { ["status"] = "failed", ["failure_message"] = "No such card payment." });
		run.Advance();
		return Results.Json(run.Json());
	}
});

app.MapPost("/api/v1/pos/sync/card/{id:int}/cancel/", (HttpRequest req, int id) =>
{
	lock (bo)
	{
		if (bo.Caller(req, null) is null) return BackOffice.Unauthorized();
		if (bo.CardRuns.ElementAtOrDefault(id - 1) is not { } run) return BackOffice.Refuse(404, new JsonObject { ["detail"] = "No such card payment." });
		if (run.Status is "pending" or "processing") run.Status = "canceled";
		return Results.Json(run.Json());
	}
});

// ---- the back office's own side: what its users would do in its screens ----

app.MapPost("/backoffice/enrol-codes", async (HttpRequest req) =>
{
	var body = await BackOffice.BodyAsync(req);
	lock (bo)
	{
		var name = BackOffice.Text(body, "tenant_name");
		var tenant = bo.Tenants.FirstOrDefault(t => t.Name == (name.Length > 0 ? name : "Test Restaurant")) ?? bo.NewTenant(name.Length > 0 ? name : "Test Restaurant");
		var number = body?["register_number"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
		var register = tenant.Registers.FirstOrDefault(r => r.Number == number) ?? bo.NewRegister(tenant, number);
		var code = $"{BackOffice.NewCode(4)}-{BackOffice.NewCode(4)}";
		bo.Codes[code] = (register, DateTime.UtcNow.AddMinutes(15));
		return Results.Json(new JsonObject { ["code"] = code, ["tenant_id"] = tenant.Id, ["register_number"] = register.Number }, statusCode: 201);
	}
});

app.MapPut("/backoffice/catalog", async (HttpRequest req) =>
{
	if (await BackOffice.BodyAsync(req) is not JsonObject catalog) return BackOffice.Refuse(400, new JsonObject { ["detail"] = "A catalog is a JSON object." });
	lock (bo)
	{
		bo.Menu = catalog;
		bo.Revision++;
		return Results.Json(new JsonObject { ["version"] = bo.Catalog()!["version"]!.DeepClone() });
	}
});

app.MapPut("/backoffice/device-config/{register:int}", async (HttpRequest req, int register) =>
{
	if (await BackOffice.BodyAsync(req) is not JsonObject config) return BackOffice.Refuse(400, new JsonObject { ["detail"] = "A device config is a JSON object." });
	lock (bo) bo.DeviceConfigs[register] = config;
	return Results.Json(config);
});

app.MapPost("/backoffice/orders", async (HttpRequest req) =>
{
	if (await BackOffice.BodyAsync(req) is not JsonObject order || BackOffice.Text(order, "order_id").Length == 0
		|| order["lines"] is not JsonArray { Count: > 0 })
		return BackOffice.Refuse(400, new JsonObject { ["detail"] = "An order needs an order_id and at least one line." });
	lock (bo)
	{
		if (bo.Orders.Any(o => o.Id == BackOffice.Text(order, "order_id")))
			return BackOffice.Refuse(409, new JsonObject { ["detail"] = "That order_id is already here." });
		bo.Orders.Add(new InboundOrder(BackOffice.Text(order, "order_id"), order));
		return Results.Json(order, statusCode: 201);
	}
});

app.MapGet("/backoffice/state", () => { lock (bo) return Results.Json(bo.State()); });

app.Run();

sealed record Account(string Email, string Password, Tenant Tenant);

sealed class Tenant(int id, string name)
{
	public int Id { get; } = id;
	public string Name { get; } = name;
	public List<Register> Registers { get; } = new();
}

sealed class Register(int id, int number, Tenant tenant)
{
	public int Id { get; } = id;
	public int Number { get; } = number;
	public string Name => $"Register {Number}";
	public Tenant Tenant { get; } = tenant;
	public string? Token { get; set; }
	/// <summary>What the till pushed, by kind (payments, punches, …) and by each row's own key.</summary>
	public Dictionary<string, Dictionary<string, string>> Held { get; } = new();
}

sealed class InboundOrder(string id, JsonObject order)
{
	public string Id { get; } = id;
	public JsonObject Order { get; } = order;
	public int? Register { get; set; }  // the register it was handed to
	public string Status { get; set; } = "queued";
	public string Detail { get; set; } = "";
	public string? TicketId { get; set; }
}

/// <summary>A card run on the reader: pending, then processing, then a verdict on the next poll.
/// Amounts ending in .01 are declined, the way a test card that the issuer refuses would be.</summary>
sealed class CardRun(int id, int register, decimal amount, string ticketId)
{
	public string Status { get; set; } = "pending";
	public string PaymentIntent { get; } = "pi_" + BackOffice.NewToken()[..24];

	public void Advance() => Status = Status switch
	{
		"pending" => "processing",
		"processing" => amount % 1 == 0.01m ? "failed" : "succeeded",
		var s => s,
	};

	public JsonObject Json()
	{
		var json = new JsonObject { ["id"] = id, ["status"] = Status, ["register"] = register, ["ticket_id"] = ticketId };
		if (Status == "failed") json["failure_message"] = "Card declined by the issuer.";
		if (Status != "succeeded") return json;
		// Every succeeded run here reports the same Visa card ending 4242, a zero tip and an auth
		// code of 100000 plus the run id (run 3 gives 100003), where a real reader reports the
		// card that was presented.
		json["amount"] = amount.ToString("F2", CultureInfo.InvariantCulture);
		json["tip_amount"] = 0;
		json["card_brand"] = "visa";
		json["last_four"] = "4242";
		json["auth_code"] = (100000 + id).ToString(CultureInfo.InvariantCulture);
		json["read_method"] = "contactless_emv";
		json["payment_intent_id"] = PaymentIntent;
		return json;
	}
}

sealed class BackOffice
{
	public const string LicenceError = "This back office issues no licences.";
	const int SeriesBlock = 1_000_000;

	/// <summary>Each kind of row the till pushes, and what names one row.</summary>
	static readonly Dictionary<string, Func<JsonObject, string?>> Kinds = new()
	{
		["payments"] = r => Key(r, "i"),
		["garmeTo"] = r => Key(r, "cd") is { } cd && Key(r, "cl") is { } cl ? $"{cd}:{cl}:{Key(r, "so")}:{Key(r, "sub")}" : null,
		["eodCloses"] = r => Key(r, "day"),
		["drawers"] = r => Key(r, "i"),
		["futureOrders"] = r => Key(r, "ticketId"),
		["configEntries"] = r => Key(r, "key"),
		["punches"] = r => Key(r, "id"),
		["pinChanges"] = r => Key(r, "emp") is { } emp && Key(r, "changedAt") is { } at ? $"{emp}:{at}" : null,
	};

	public List<Tenant> Tenants { get; } = new();
	public Dictionary<string, Account> Accounts { get; } = new();
	public Dictionary<string, Account> Access { get; } = new();
	public Dictionary<string, (Register Register, DateTime Expires)> Codes { get; } = new();
	public JsonObject? Menu { get; set; }
	public int Revision { get; set; }
	public Dictionary<int, string> Barcodes { get; } = new();
	public Dictionary<int, JsonObject> DeviceConfigs { get; } = new();
	public List<CardRun> CardRuns { get; } = new();
	public List<InboundOrder> Orders { get; } = new();
	int _registerIds;

	public Tenant NewTenant(string name)
	{
		var tenant = new Tenant(Tenants.Count + 1, name);
		Tenants.Add(tenant);
		return tenant;
	}

	public Register NewRegister(Tenant tenant, int number)
	{
		var register = new Register(++_registerIds, number > 0 ? number : tenant.Registers.Select(r => r.Number).DefaultIfEmpty(0).Max() + 1, tenant);
		tenant.Registers.Add(register);
		return register;
	}

	public Account? SignIn(JsonNode? body)
	{
		var email = (Text(body, "email") is { Length: > 0 } e ? e : Text(body, "username")).ToLowerInvariant();
		return Accounts.TryGetValue(email, out var account) && account.Password == (body?["password"]?.GetValue<string>() ?? "") ? account : null;
	}

	/// <summary>A new device token for the register (an earlier till on it loses its own), and never a licence.</summary>
	public IResult Enrol(Register register, int status)
	{
		register.Token = NewToken();
		return Results.Json(new JsonObject
		{
			["device_token"] = register.Token,
			["identity"] = Identity(register),
			["licence_error"] = LicenceError,
		}, statusCode: status);
	}

	/// <summary>The register's ticket series starts past the highest ticket it has pushed.</summary>
	public JsonObject Identity(Register register)
	{
		var seriesBase = register.Number * SeriesBlock;
		var used = register.Held.TryGetValue("payments", out var tickets)
			? tickets.Keys.Select(k => int.TryParse(k, out var i) ? i : 0).Where(i => i >= seriesBase && i < seriesBase + SeriesBlock).DefaultIfEmpty(seriesBase).Max()
			: seriesBase;
		return new JsonObject
		{
			["tenant_id"] = register.Tenant.Id, ["tenant_name"] = register.Tenant.Name,
			["store_id"] = register.Tenant.Id, ["store_number"] = "1",
			["register_number"] = register.Number.ToString(CultureInfo.InvariantCulture),
			["ticket_series"] = new JsonObject { ["base"] = seriesBase, ["block"] = SeriesBlock, ["next"] = used + 1 },
		};
	}

	public Register? Device(HttpRequest req)
	{
		var auth = req.Headers.Authorization.ToString();
		return auth.StartsWith("Device ") && auth.Length > 7
			? Tenants.SelectMany(t => t.Registers).FirstOrDefault(r => r.Token == auth[7..])
			: null;
	}

	/// <summary>An enrolled till by its device token, or a signed-in account's register named in the body or the query.</summary>
	public Register? Caller(HttpRequest req, JsonNode? body)
	{
		if (Device(req) is { } device) return device;
		var auth = req.Headers.Authorization.ToString();
		if (!auth.StartsWith("Bearer ") || !Access.TryGetValue(auth[7..], out var account)) return null;
		var named = Text(body, "register") is { Length: > 0 } b ? b : req.Query["register"].ToString();
		if (!int.TryParse(named, out var number) || number is < 1 or > 254) return null;
		return account.Tenant.Registers.FirstOrDefault(r => r.Number == number) ?? NewRegister(account.Tenant, number);
	}

	/// <summary>Keeps each pushed row, counted against what was already held; takes order outcomes; hands out queued orders.</summary>
	public JsonObject Push(Register register, JsonObject body)
	{
		int created = 0, updated = 0, unchanged = 0, failed = 0;
		foreach (var (kind, key) in Kinds)
		{
			if (body[kind] is not JsonArray rows) continue;
			if (!register.Held.TryGetValue(kind, out var held)) register.Held[kind] = held = new();
			foreach (var row in rows)
			{
				if (row is not JsonObject obj || key(obj) is not { } id) { failed++; continue; }
				var text = obj.ToJsonString();
				if (!held.TryGetValue(id, out var before)) created++;
				else if (before != text) updated++;
				else unchanged++;
				held[id] = text;
			}
		}
		if (body["punchDeletes"] is JsonArray deletes && register.Held.TryGetValue("punches", out var punches))
			foreach (var id in deletes) punches.Remove(id?.ToJsonString() ?? "");
		if (body["inboundOrders"] is JsonArray events)
			foreach (var ev in events)
				if (Orders.FirstOrDefault(o => o.Id == Text(ev, "orderId")) is { } order)
				{
					order.Status = Text(ev, "status");
					order.Detail = Text(ev, "detail");
					order.TicketId = ev?["ticketId"]?.ToString();
				}
		var offered = Orders.Where(o => o.Status == "queued" && (o.Register ?? register.Id) == register.Id).ToList();
		offered.ForEach(o => o.Register = register.Id);
		return new JsonObject
		{
			["created"] = created, ["updated"] = updated, ["unchanged"] = unchanged, ["failed"] = failed,
			["inbound_orders"] = new JsonArray(offered.Select(o => o.Order.DeepClone()).ToArray()),
		};
	}

	/// <summary>The published menu with the barcodes stored since, versioned by every change.</summary>
	public JsonObject? Catalog()
	{
		if (Menu is null) return null;
		var catalog = (JsonObject)Menu.DeepClone();
		catalog["version"] = $"bo-{Revision}";
		if (catalog["menu_items"] is JsonArray items)
			foreach (var item in items.OfType<JsonObject>())
				if (item["item_number"] is JsonValue n && n.TryGetValue<int>(out var number) && Barcodes.TryGetValue(number, out var barcode))
					item["barcode"] = barcode;
		return catalog;
	}

	public int ItemWithBarcode(string barcode)
	{
		var inMenu = (Catalog()?["menu_items"] as JsonArray)?.OfType<JsonObject>().Where(i => Text(i, "barcode") == barcode)
			.Select(i => i["item_number"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0).FirstOrDefault() ?? 0;
		return inMenu != 0 ? inMenu : Barcodes.FirstOrDefault(b => b.Value == barcode).Key;
	}

	public JsonObject State() => new()
	{
		["tenants"] = new JsonArray(Tenants.Select(t => (JsonNode)new JsonObject
		{
			["id"] = t.Id, ["name"] = t.Name,
			["registers"] = new JsonArray(t.Registers.Select(r => (JsonNode)new JsonObject
			{
				["id"] = r.Id, ["register_number"] = r.Number, ["enrolled"] = r.Token is not null,
				["held"] = new JsonObject(r.Held.Select(k => KeyValuePair.Create(k.Key,
					(JsonNode?)new JsonObject(k.Value.Select(row => KeyValuePair.Create(row.Key, JsonNode.Parse(row.Value))))))),
			}).ToArray()),
		}).ToArray()),
		["catalog_version"] = Menu is null ? null : $"bo-{Revision}",
		["barcodes"] = new JsonObject(Barcodes.Select(b => KeyValuePair.Create(b.Key.ToString(), (JsonNode?)b.Value))),
		["card_runs"] = new JsonArray(CardRuns.Select(c => (JsonNode)c.Json()).ToArray()),
		["orders"] = new JsonArray(Orders.Select(o => (JsonNode)new JsonObject
		{
			["order_id"] = o.Id, ["status"] = o.Status, ["detail"] = o.Detail, ["ticket_id"] = o.TicketId,
		}).ToArray()),
	};

	public static async Task<JsonNode?> BodyAsync(HttpRequest req)
	{
		try { return await JsonNode.ParseAsync(req.Body); }
		catch (JsonException) { return null; }
	}

	public static string Text(JsonNode? node, string name) =>
		node is JsonObject o && o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

	static string? Key(JsonObject row, string name) => row[name] is JsonValue v ? v.ToJsonString() : null;

	public static IResult Refuse(int status, JsonObject body)
	{
		if (body["detail"] is null && status == 400)
			body["detail"] = string.Join(" ", body.Select(p => char.ToUpperInvariant(p.Key[0]) + p.Key[1..].Replace('_', ' ') + ": " + string.Join(" ", (JsonArray)p.Value!)));
		return Results.Json(body, statusCode: status);
	}

	public static IResult Unauthorized() =>
		Results.Json(new JsonObject { ["detail"] = "Authentication credentials were not provided or are not valid." }, statusCode: (int)HttpStatusCode.Unauthorized);

	public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

	public static string NewCode(int length) => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", length);
}
