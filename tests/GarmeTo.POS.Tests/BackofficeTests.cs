using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>The till over its own data, and the back-office stand-in from its build output on a free port beside it.</summary>
public sealed class BackofficeFixture : TillFixture, IAsyncLifetime
{
	public const string LicenceError = "This back office issues no licences.";
	/// <summary>
	/// Empty until InitializeAsync picks the port, so helpers must not be used before the fixture
	/// has started.
	/// </summary>
	public string BackofficeUrl { get; private set; } = "";
	public HttpClient Http { get; } = new();
	private Process? _backoffice;

	/// <summary>
	/// The back office is started before the till's own start-up at the end, so the till already
	/// finds it listening.
	/// </summary>
	async Task IAsyncLifetime.InitializeAsync()
	{
		BackofficeUrl = $"http://127.0.0.1:{FreePort()}";
		var dll = Path.Combine(Path.GetDirectoryName(typeof(TillFixture).Assembly.Location)!.Replace(
			Path.Combine("tests", "GarmeTo.POS.Tests"), Path.Combine("stubs", "Backoffice")), "GarmeTo.POS.Backoffice.dll");
		_backoffice = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {BackofficeUrl}") { RedirectStandardOutput = true })!;
		// Any HTTP answer ends the wait, because GetAsync does not throw on an error status. Only
		// a connection failure retries, 60 times at 500 ms (about 30 s), and only while the
		// process is alive; after that the exception escapes and the fixture fails.
		for (var i = 0; ; i++)
		{
			try { await Http.GetAsync(BackofficeUrl + "/backoffice/state"); break; }
			catch (HttpRequestException) when (i < 60 && !_backoffice.HasExited) { await Task.Delay(500); }
		}
		// Calls the InitializeAsync reachable by name, not this explicit implementation, so the
		// till starts after the back office.
		await InitializeAsync();
	}

	async Task IAsyncLifetime.DisposeAsync()
	{
		await DisposeAsync();
		if (_backoffice is { HasExited: false }) { _backoffice.Kill(true); await _backoffice.WaitForExitAsync(); }
	}

	/// <summary>
	/// Asserts the status before parsing; Created is the default. The cast needs a JSON object
	/// body, so an array or empty body throws instead of returning.
	/// </summary>
	public async Task<JsonObject> PostAsync(string path, object body, HttpStatusCode expect = HttpStatusCode.Created)
	{
		var res = await Http.PostAsJsonAsync(BackofficeUrl + path, body);
		Assert.Equal(expect, res.StatusCode);
		return (JsonObject)JsonNode.Parse(await res.Content.ReadAsStringAsync())!;
	}

	public async Task<JsonObject> StateAsync() =>
		(JsonObject)JsonNode.Parse(await Http.GetStringAsync(BackofficeUrl + "/backoffice/state"))!;

	/// <summary>The stand-in's state once <paramref name="done"/> holds for it (the background sync runs every 15 s until set up).</summary>
	public async Task<JsonObject> StateWhenAsync(Func<JsonObject, bool> done)
	{
		// Reads at most 61 times (i runs 0 to 60), one second apart, so about a minute. If done
		// never holds it still returns the last state, so callers must assert on what they get.
		for (var i = 0; ; i++)
		{
			var state = await StateAsync();
			if (done(state) || i == 60) return state;
			await Task.Delay(1000);
		}
	}

	/// <summary>Publishes the sample catalog on the stand-in, <paramref name="edit"/> applied first.</summary>
	public async Task PublishCatalogAsync(Action<JsonObject> edit)
	{
		// Root comes from TillFixture; the catalog is the app's own sample file, read from the
		// source tree.
		var catalog = (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "src", "Resources", "Raw", "sample-catalog.json")))!;
		// The edit changes the parsed JSON in place, and the PUT below sends that edited copy. A
		// failing status throws through EnsureSuccessStatusCode.
		edit(catalog);
		(await Http.PutAsJsonAsync(BackofficeUrl + "/backoffice/catalog", catalog)).EnsureSuccessStatusCode();
	}

	/// <summary>Enrols the till from Register Setup with a fresh code; ends on Register Setup, enrolled and unlicensed.</summary>
	public async Task EnrolAsync(IPage page)
	{
		// Each call asks for a new code for the tenant "Test Restaurant", so it can run on a
		// fixture where nothing is enrolled yet.
		var code = (await PostAsync("/backoffice/enrol-codes", new { tenant_name = "Test Restaurant" }))["code"]!.GetValue<string>();
		await Till.GoViaMenuAsync(page, "Register Setup");
		var card = Till.Card(page, "GarmeTo enrolment");
		await Till.FillByLabelAsync(card, "Server", BackofficeUrl);
		await Till.FillByLabelAsync(card, "Enrolment code", code);
		await card.GetByRole(AriaRole.Button, new() { Name = "Enrol", Exact = true }).ClickAsync();
		await Expect(card.Locator(".alert-danger")).ToHaveTextAsync("Enrolled, but no licence was issued: " + LicenceError);
	}
}

/// <summary>Job 39: enrol from Register Setup (a blank code does nothing); the till stays unlicensed and says so.</summary>
public sealed class BackofficeEnrolTests(BackofficeFixture till) : IClassFixture<BackofficeFixture>
{
	[Fact]
	public async Task EnrolWithLicenceRefusedLeavesTheTillUnlicensed()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.GoViaMenuAsync(page, "Register Setup");
		// Clicking Enrol with the code left blank must only show a prompt; the empty tenants list
		// below shows that nothing reached the back office.
		await page.GetByRole(AriaRole.Button, new() { Name = "Enrol", Exact = true }).ClickAsync(); // a blank code does nothing
		await Expect(page.GetByText("Enrol this till first.")).ToBeVisibleAsync();
		Assert.Empty((await till.StateAsync())["tenants"]!.AsArray());

		await till.EnrolAsync(page);
		await Expect(page.GetByText("Unlicensed", new() { Exact = true })).ToBeVisibleAsync();
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Sync now" })).ToBeEnabledAsync();
		// The banner says "No licence yet." until a sync asks for the licence; it settles on the back office's refusal.
		await page.GetByRole(AriaRole.Button, new() { Name = "Sync now" }).ClickAsync();
		// Waiting for the refusal text, not just the banner, covers the "No licence yet." phase
		// that comes before the sync.
		await Expect(page.Locator(".alert-danger:has(.fa-id-badge)")).ToContainTextAsync(BackofficeFixture.LicenceError);
		var register = (await till.StateAsync())["tenants"]![0]!["registers"]![0]!;
		Assert.True(register["enrolled"]!.GetValue<bool>());
		Till.AssertNoErrors(till, errors);
	}
}

/// <summary>Job 39: Sync now pushes to the back office and pulls its catalog.</summary>
public sealed class BackofficeSyncNowTests(BackofficeFixture till) : IClassFixture<BackofficeFixture>
{
	[Fact]
	public async Task SyncNowPushesAndPullsTheCatalog()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await till.EnrolAsync(page);
		// Renames the Soda menu button to Lemonade before publishing; First throws if no Soda
		// entry exists. Seeing Lemonade on the order screen later proves the pull was applied.
		await till.PublishCatalogAsync(c => c["menus"]!.AsArray().First(b => (string?)b!["CAPTION"] == "Soda")!["CAPTION"] = "Lemonade");
		await page.GetByRole(AriaRole.Button, new() { Name = "Sync now" }).ClickAsync();
		await Expect(page.Locator(".alert-info")).ToContainTextAsync("Push: synced: ");
		// Matches the dd that directly follows the "Catalog on this till" term and expects the
		// label bo-1 for the catalog just published.
		await Expect(page.Locator("dt:text-is('Catalog on this till') + dd")).ToHaveTextAsync("bo-1");
		var register = (await till.StateAsync())["tenants"]![0]!["registers"]![0]!;
		// A non-empty configEntries object on the register shows that the push half of Sync now
		// delivered the till's settings.
		Assert.NotEmpty(register["held"]!["configEntries"]!.AsObject());

		await Till.GoViaMenuAsync(page, "POS Menu");
		await page.GetByRole(AriaRole.Button, new() { Name = "Drinks" }).ClickAsync();
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Lemonade" })).ToBeVisibleAsync();
		Till.AssertNoErrors(till, errors);
	}
}

/// <summary>Job 2: Welcome's sign-up on a new till, refused fields first.</summary>
public sealed class BackofficeWelcomeSignUpTests(BackofficeFixture till) : IClassFixture<BackofficeFixture>
{
	[Fact]
	public async Task SignUpConnectsTheTillWithoutLicence()
	{
		var errors = new List<string>();
		var page = await till.OpenAsync("/", errors);
		// A till with no connection is sent from / to /Welcome.
		await Expect(page).ToHaveURLAsync("/Welcome");
		await page.GetByPlaceholder("Back Office address").FillAsync(till.BackofficeUrl);
		await page.GetByRole(AriaRole.Button, new() { Name = "New account" }).ClickAsync();
		await page.GetByPlaceholder("Business name").FillAsync("Luigi's");
		await page.GetByPlaceholder("First name").FillAsync("Luigi");
		await page.GetByPlaceholder("Last name").FillAsync("Rossi");
		await page.GetByPlaceholder("Email").FillAsync("luigi@example.com");
		// The five-character password is refused first, with the field name as prefix; the same
		// Connect button is then clicked again at 532 with an eight-character-plus password.
		await page.GetByPlaceholder("Password").FillAsync("short");
		var connect = page.GetByRole(AriaRole.Button, new() { Name = "Connect" });
		await connect.ClickAsync();
		await Expect(page.Locator(".card .alert-danger")).ToHaveTextAsync("Password: The password needs at least 8 characters.");

		await page.GetByPlaceholder("Password").FillAsync("long enough");
		await connect.ClickAsync();
		await Expect(page.Locator(".card .alert-danger")).ToHaveTextAsync("Account created. Connected, but no licence was issued: " + BackofficeFixture.LicenceError);
		var tenant = (await till.StateAsync())["tenants"]![0]!;
		Assert.Equal("Luigi's", (string?)tenant["name"]);
		Assert.True(tenant["registers"]![0]!["enrolled"]!.GetValue<bool>());

		// Loading the sample menu moves on to Login; after signing in with the manager PIN, the
		// header shows the new business name.
		await page.GetByText("Load the sample menu").ClickAsync();
		await Expect(page).ToHaveURLAsync("/Login");
		await Till.SignInAsync(page, Till.ManagerPin);
		await Expect(page.Locator("#kt_app_header")).ToContainTextAsync("Luigi's");
		Till.AssertNoErrors(till, errors);
	}
}

/// <summary>Job 2: Welcome's sign-in to an account with several registers, and job 5's banner showing the refusal.</summary>
public sealed class BackofficeWelcomeSignInTests(BackofficeFixture till) : IClassFixture<BackofficeFixture>
{
	[Fact]
	public async Task SignInPicksARegisterAndTheBannerShowsTheRefusal()
	{
		// The account was made elsewhere (its first register is in use there), and a second register added.
		await till.PostAsync("/api/v1/pos/account/signup/", new
		{
			business_name = "Two Tills", first_name = "Ann", last_name = "Lee", email = "ann@example.com", password = "password1",
		});
		// Register 1 came with the API sign-up and counts as in use elsewhere; this code adds
		// register 2 to the same tenant.
		await till.PostAsync("/backoffice/enrol-codes", new { tenant_name = "Two Tills", register_number = 2 });

		var errors = new List<string>();
		var page = await till.OpenAsync("/", errors);
		await Expect(page).ToHaveURLAsync("/Welcome");
		await page.GetByPlaceholder("Back Office address").FillAsync(till.BackofficeUrl);
		await page.GetByPlaceholder("Email").FillAsync("ann@example.com");
		await page.GetByPlaceholder("Password").FillAsync("wrong-one");
		var connect = page.GetByRole(AriaRole.Button, new() { Name = "Connect" });
		await connect.ClickAsync();
		// A wrong password is refused with a plain message before the right one is tried.
		await Expect(page.Locator(".card .alert-danger")).ToHaveTextAsync("The email or password is not right.");

		await page.GetByPlaceholder("Password").FillAsync("password1");
		await connect.ClickAsync();
		await Expect(page.Locator(".card .alert-danger")).ToHaveTextAsync("This account has several registers: choose the one this till is.");
		// The picker names registers as "Register <name> (<number>)". The one in use is shown but
		// disabled, so only register 2 can be chosen.
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Register 1 (1) — in use" })).ToBeDisabledAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Register 2 (2)" }).ClickAsync();
		await Expect(page.Locator(".card .alert-danger")).ToHaveTextAsync("Connected, but no licence was issued: " + BackofficeFixture.LicenceError);

		await page.GetByText("Load the sample menu").ClickAsync();
		await Expect(page).ToHaveURLAsync("/Login");
		await Till.SignInAsync(page, Till.ManagerPin);
		var banner = page.Locator(".alert-danger:has(.fa-id-badge)");
		// The longer timeout allows for the first background sync, which asks for the licence and
		// brings back the refusal.
		await Expect(banner).ToContainTextAsync(BackofficeFixture.LicenceError, new() { Timeout = 30_000 }); // the first background sync's renewal
		await banner.GetByText("Register Setup").ClickAsync();
		await Expect(page).ToHaveURLAsync("/RegisterSetup");
		await Expect(page.GetByText("Unlicensed", new() { Exact = true })).ToBeVisibleAsync();
		// The This Register card's large number shows that the till took register 2.
		await Expect(Till.Card(page, "This Register").Locator(".display-4")).ToHaveTextAsync("2");
		Till.AssertNoErrors(till, errors);
	}
}

/// <summary>Job 15: a card payment on the order screen through the back office's reader, a cancelled and a declined one first.</summary>
public sealed class BackofficeCardTests(BackofficeFixture till) : IClassFixture<BackofficeFixture>
{
	[Fact]
	public async Task CardChargeCancelledDeclinedThenApproved()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await till.EnrolAsync(page);
		await Till.GoViaMenuAsync(page, "POS Menu");
		await page.GetByRole(AriaRole.Button, new() { Name = "Mains" }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Burger" }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Pay" }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Credit Card" }).ClickAsync();
		var charge = page.GetByRole(AriaRole.Button, new() { Name = "Charge card" });
		await charge.ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Cancel card" }).ClickAsync();
		// Cancelling on the reader is the first run, and it is reported as canceled.
		await Expect(page.GetByText("Card not approved: Card payment canceled.")).ToBeVisibleAsync();
		// The amount field is found by its cent step; with 1.01 entered, the test expects the
		// issuer to decline the charge.
		await page.Locator("input[type=number][step='0.01']").FillAsync("1.01");
		await charge.ClickAsync();
		await Expect(page.GetByText("Card not approved: Card declined by the issuer.")).ToBeVisibleAsync(new() { Timeout = 15_000 });

		// Exact sets the amount due again, so the third charge covers the order.
		await page.GetByRole(AriaRole.Button, new() { Name = "Exact" }).ClickAsync();
		await charge.ClickAsync();
		await Expect(page.GetByText("Paid. Ready for the next order.")).ToBeVisibleAsync(new() { Timeout = 15_000 });
		var runs = (await till.StateAsync())["card_runs"]!.AsArray();
		// The three runs, in order, must be one of each outcome, so no attempt was retried or
		// lost.
		Assert.Equal(["canceled", "failed", "succeeded"], runs.Select(r => (string?)r!["status"]));
		Till.AssertNoErrors(till, errors);
	}
}

/// <summary>Job 29: item barcodes queued before enrolment go up with the background sync (one taken, one refused); one taken live.</summary>
public sealed class BackofficeBarcodeTests(BackofficeFixture till) : IClassFixture<BackofficeFixture>
{
	[Fact]
	public async Task BarcodesAreTakenOrRefusedByTheBackOffice()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		// The back office's menu has the code on Soda; the till learns it only from a catalog pull once enrolled,
		// and that pull comes with the background sync at a time the test does not choose.
		await till.PublishCatalogAsync(c => c["menu_items"]!.AsArray().First(i => (int?)i!["item_number"] == 301)!["barcode"] = "5000112637922");
		await Till.GoViaMenuAsync(page, "Menu Items");
		await AssignAsync(page, "Burger", "5000112637922");
		await AssignAsync(page, "Coffee", "4006381333931");
		// While unenrolled, both assignments wait in the till's outbox, and Try now at 635 leaves
		// them there.
		await Expect(page.GetByText("2 barcodes waiting for Back Office")).ToBeVisibleAsync(); // not enrolled yet
		await page.GetByRole(AriaRole.Button, new() { Name = "Try now" }).ClickAsync();
		await Expect(page.GetByText("Still cannot reach Back Office. They stay queued.")).ToBeVisibleAsync();

		await till.EnrolAsync(page);
		// The queue goes up in order, so Burger's refusal is on the till before the back office holds Coffee's.
		await till.StateWhenAsync(s => s["barcodes"]!["302"] is not null);
		await Till.GoViaMenuAsync(page, "Menu Items");
		await Expect(page.Locator(".alert-warning").Filter(new() { HasText = "201 — Burger" })).ToContainTextAsync("Barcode 5000112637922 is already on item 301.");

		// Now that the till is enrolled, the assignment goes up at once and is confirmed on the
		// page with the item's number and name.
		await AssignAsync(page, "Beer", "9780201379624");
		await Expect(page.GetByText("9780201379624 is now 303 — Beer.")).ToBeVisibleAsync();
		var barcodes = (await till.StateAsync())["barcodes"]!;
		Assert.Equal("4006381333931", (string?)barcodes["302"]);
		Assert.Equal("9780201379624", (string?)barcodes["303"]);
		Assert.Null(barcodes["201"]);
		Till.AssertNoErrors(till, errors);
	}

	/// <summary>
	/// Fills the search with all but the last character, then presses that one, so the search also
	/// gets a real keystroke; "Burger" fills "Burge" and presses "r". The item name must not be
	/// empty, or the ranges throw.
	/// </summary>
	internal static async Task AssignAsync(IPage page, string item, string barcode)
	{
		var search = page.GetByPlaceholder("Search items");
		await search.FillAsync(item[..^1]);
		await search.PressAsync(item[^1..]);
		await page.GetByPlaceholder("Barcode to assign").FillAsync(barcode);
		await page.GetByRole(AriaRole.Button, new() { Name = "Use" }).ClickAsync();
		// The row is picked by text containing the item name, so the search must leave only one
		// row that matches.
		await page.Locator("tbody tr").Filter(new() { HasText = item }).GetByRole(AriaRole.Button, new() { Name = "Assign" }).ClickAsync();
	}
}

/// <summary>Job 19: an open ticket found on Tickets and paid by card through the back office's reader.</summary>
public sealed class BackofficeTicketCardTests(BackofficeFixture till) : IClassFixture<BackofficeFixture>
{
	[Fact]
	public async Task OpenTicketPaidByCardOnTickets()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await till.EnrolAsync(page);
		await Till.GoViaMenuAsync(page, "POS Menu");
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Garlic Bread");
		await page.GetByRole(AriaRole.Button, new() { Name = "Save", Exact = true }).ClickAsync();
		// The ticket is saved without payment, so it appears as Open on Tickets.
		await Expect(Ring.Status(page)).ToContainTextAsync("Ticket saved.");

		await Till.GoViaMenuAsync(page, "Tickets");
		// The eye button opens the ticket's details; Pay in that modal's footer opens the tender
		// dialog checked below.
		await page.Locator("tbody tr").Filter(new() { HasText = "Open" }).Locator("button:has(.fa-eye)").ClickAsync();
		await page.Locator(".modal-footer").GetByRole(AriaRole.Button, new() { Name = "Pay" }).ClickAsync();
		var tender = page.Locator(".modal-content").Filter(new() { HasText = "Tender Ticket #" });
		await tender.GetByRole(AriaRole.Button, new() { Name = "Credit Card" }).ClickAsync();
		await tender.GetByRole(AriaRole.Button, new() { Name = "Charge card" }).ClickAsync();
		await Expect(tender.GetByText("Ticket PAID", new() { Exact = true })).ToBeVisibleAsync(new() { Timeout = 15_000 });
		// The fixture is fresh for this class, so the first card run is this ticket's charge.
		var run = (await till.StateAsync())["card_runs"]![0]!;
		Assert.Equal("succeeded", (string?)run["status"]);
		Till.AssertNoErrors(till, errors);
	}
}

/// <summary>Job 45: the background sync pushes, flushes the barcode outbox and turns an inbound online order into a ticket.</summary>
public sealed class BackofficeBackgroundSyncTests(BackofficeFixture till) : IClassFixture<BackofficeFixture>
{
	[Fact]
	public async Task BackgroundSyncFlushesBarcodesAndBuildsOnlineOrders()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.GoViaMenuAsync(page, "Menu Items");
		await BackofficeBarcodeTests.AssignAsync(page, "Coffee", "4006381333931");
		await Expect(page.GetByText("1 barcode waiting for Back Office")).ToBeVisibleAsync();
		await till.PostAsync("/backoffice/orders", new
		{
			order_id = "dd-7f3a", channel = "doordash", channel_display_id = "A1B2", occasion = 20,
			customer = new { name = "Pat Doe", phone = "5550101" },
			lines = new[] { new { plu = "mi:302", quantity = 2 } },
			totals = new { merchant_payout_estimate = 5.40, tip = 0 }, tender_prepaid = true, pay_type_number = 2,
		});
		await till.EnrolAsync(page);

		// Waits until both jobs of the sync are done: the order is injected and a barcode has
		// arrived. The asserts below then check the returned state, since it comes back even on
		// timeout.
		var state = await till.StateWhenAsync(s => (string?)s["orders"]![0]!["status"] == "injected" && s["barcodes"]!.AsObject().Count > 0);
		Assert.Equal("injected", (string?)state["orders"]![0]!["status"]);
		Assert.Equal("4006381333931", (string?)state["barcodes"]!["302"]);
		Assert.NotEmpty(state["tenants"]![0]!["registers"]![0]!["held"]!["configEntries"]!.AsObject());

		await Till.GoViaMenuAsync(page, "Tickets");
		// The order was prepaid, so its ticket is listed as Paid, not Open.
		await page.Locator("tbody tr").Filter(new() { HasText = "Paid" }).Locator("button:has(.fa-eye)").ClickAsync();
		var modal = page.Locator(".modal-content");
		await Expect(modal).ToContainTextAsync("Coffee");
		await Expect(modal).ToContainTextAsync("Occasion: Take Out");
		await Expect(modal).ToContainTextAsync("Credit Card$5.40");
		Till.AssertNoErrors(till, errors);
	}
}
