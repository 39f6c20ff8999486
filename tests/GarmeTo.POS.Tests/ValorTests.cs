/*
 * Starts the terminal and back-office stub servers as child dotnet processes on free local ports,
 * waits until each answers, and only then runs the till's own fixture setup. Tests drive the till
 * in a browser, then check the effect by reading the terminal stub's JSON state over HTTP. Card
 * scenarios queue a card on the stub before the till sends its request. xUnit builds one fixture
 * per test class, so terminal history builds up across ValorTests, while ValorEndOfDayTests gets
 * its own fixture and therefore a fresh terminal.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>The till with the Valor stand-in (stubs/Valor) and the back-office stand-in beside it, each from its build output.</summary>
public sealed class ValorFixture : TillFixture, IAsyncLifetime
{
	/// <summary>
	/// Ten digits starting with 2, so it passes the till's EPI check, which the first test shows
	/// refusing 1123456789.
	/// </summary>
	public const string Epi = "2123456789";
	/// <summary>
	/// Empty until InitializeAsync has started the stub; the same holds for BackofficeUrl.
	/// </summary>
	public string ValorUrl { get; private set; } = "";
	public string BackofficeUrl { get; private set; } = "";
	/// <summary>
	/// One client serves the startup probes, the stub queries and the direct back-office and
	/// terminal calls made by tests.
	/// </summary>
	public HttpClient Http { get; } = new();
	/// <summary>
	/// Every started process is kept here so DisposeAsync can kill whichever ones are still
	/// running.
	/// </summary>
	private readonly List<Process> _servers = new();

	/// <summary>
	/// Because the class names IAsyncLifetime again, xUnit's interface calls map to these `new`
	/// methods, which then call the base versions. Both URLs are set before the base initialization
	/// runs.
	/// </summary>
	public new async Task InitializeAsync()
	{
		ValorUrl = await StartAsync("Valor", "Valor.dll", "/terminal/" + Epi);
		BackofficeUrl = await StartAsync("Backoffice", "GarmeTo.POS.Backoffice.dll", "/backoffice/state");
		await base.InitializeAsync();
	}

	/// <summary>
	/// Returns the base URL once the probe path gets any HTTP response; an error status still
	/// counts as started.
	/// </summary>
	private async Task<string> StartAsync(string folder, string dll, string probe)
	{
		var url = $"http://127.0.0.1:{TillFixture.FreePort()}";
		// Finds the stub's build output by swapping the tests/GarmeTo.POS.Tests segment of this
		// assembly's folder for stubs/<folder>. For example, …/tests/GarmeTo.POS.Tests/bin/Debug
		// becomes …/stubs/Valor/bin/Debug, so both projects must build into matching layouts.
		var path = Path.Combine(Path.GetDirectoryName(typeof(ValorFixture).Assembly.Location)!.Replace(
			Path.Combine("tests", "GarmeTo.POS.Tests"), Path.Combine("stubs", folder)), dll);
		var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{path}\" --urls {url}") { RedirectStandardOutput = true })!;
		_servers.Add(server);
		// Only connection failures are retried, every 500 ms, while i is below 60 and the process
		// is alive. At i = 60, or if the server exits, the exception propagates, so the wait is at
		// most 61 tries over about 30 seconds.
		for (var i = 0; ; i++)
		{
			try { await Http.GetAsync(url + probe); return url; }
			catch (HttpRequestException) when (i < 60 && !server.HasExited) { await Task.Delay(500); }
		}
	}

	/// <summary>The stand-in terminal's batch report for the test EPI.</summary>
	public async Task<JsonElement> TerminalAsync() => await Http.GetFromJsonAsync<JsonElement>($"{ValorUrl}/terminal/{Epi}");

	/// <summary>The card the customer presents next on the stand-in terminal.</summary>
	public Task PresentAsync(string lastFour, double tip = 0, bool decline = false) =>
		Http.PostAsJsonAsync($"{ValorUrl}/terminal/{Epi}/present", new { lastFour, tip, decline });

	/// <summary>
	/// A 32-character string of 'k', used for all four credential fields both in the UI and in
	/// direct calls to the stubs.
	/// </summary>
	public static readonly string Key = new('k', 32);

	/// <summary>Register Setup's local Valor settings, pointed at the stand-in; ends on Register Setup.</summary>
	public async Task<ILocator> SetUpValorAsync(IPage page, string epi = ValorFixture.Epi)
	{
		// Navigates first, so the helper works from any page and always ends on Register Setup.
		await Till.GoViaMenuAsync(page, "Register Setup");
		var card = Till.Card(page, "Card terminal (Valor)");
		// Waiting for Test connection confirms the Valor card has rendered before any field is
		// read or filled.
		await Expect(card.GetByRole(AriaRole.Button, new() { Name = "Test connection" })).ToBeVisibleAsync();
		var local = card.GetByRole(AriaRole.Button, new() { Name = "Use local settings (testing)" });
		// The switch to local settings is offered only in some states, so it is clicked only when
		// shown and the fields below can be edited.
		if (await local.IsVisibleAsync()) await local.ClickAsync();
		await Till.FillByLabelAsync(card, "Terminal EPI", epi);
		// Chooses production to match the production address filled next.
		await card.Locator("select").SelectOptionAsync("production");
		await Till.FillByLabelAsync(card, "Production address (from Valor)", ValorUrl);
		foreach (var label in new[] { "APP ID", "APP Key (this terminal)", "Channel ID", "ISV certificate ID (production)" })
			await Till.FillByLabelAsync(card, label, Key);
		// The caller checks the outcome through Message(card), because a refused save shows its
		// reason on the same message line.
		await card.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		return card;
	}

	/// <summary>The Valor card's message line under its buttons.</summary>
	public static ILocator Message(ILocator card) => card.Locator("div.fs-7.mt-2");

	/// <summary>From anywhere: a new ticket on the order screen with <paramref name="item"/> rung up under Starters.</summary>
	public static async Task RingAsync(IPage page, string item)
	{
		await Till.GoViaMenuAsync(page, "POS Menu");
		// Opens Starters first, since the item buttons shown depend on the chosen category.
		await page.GetByRole(AriaRole.Button, new() { Name = "Starters" }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = item }).ClickAsync();
	}

	/// <summary>Pays the ticket on screen by card on the terminal with <paramref name="lastFour"/>; returns its number.</summary>
	public async Task<string> PayByCardAsync(IPage page, string lastFour, double tip = 0)
	{
		// Matches by name prefix, because the Pay button's label goes on to show the amount due.
		await page.GetByRole(AriaRole.Button, new() { Name = "Pay $" }).ClickAsync();
		var tender = page.Locator(".modal-content").Filter(new() { HasText = "Tender Ticket" });
		// Takes the digits after '#' in the tender dialog's title, so a title containing "#12"
		// gives "12". With no match, the result is an empty string.
		var number = System.Text.RegularExpressions.Regex.Match(await tender.Locator(".modal-title").InnerTextAsync(), @"#(\d+)").Groups[1].Value;
		await tender.GetByRole(AriaRole.Button, new() { Name = "Credit Card" }).ClickAsync();
		// The card must be queued on the stub before Charge card is pressed, because the till's
		// charge request is answered with the next presented card and tip.
		await PresentAsync(lastFour, tip);
		await tender.GetByRole(AriaRole.Button, new() { Name = "Charge card" }).ClickAsync();
		// Waiting for the paid message keeps the next step from starting while the charge is still
		// in flight.
		await Expect(page.GetByText("Paid. Ready for the next order.")).ToBeVisibleAsync();
		return number;
	}

	/// <summary>The last transaction on the stand-in terminal.</summary>
	public async Task<JsonElement> LastTxnAsync() => (await TerminalAsync()).GetProperty("txns").EnumerateArray().Last();

	/// <summary>Opens ticket <paramref name="number"/> on the Tickets page and presses its card line's <paramref name="action"/>.</summary>
	public static async Task<ILocator> CardActionAsync(IPage page, string number, string action)
	{
		await Till.GoViaMenuAsync(page, "Tickets");
		// Picks the row whose bold number exactly equals the ticket number, so ticket 1 does not
		// match 12. Playwright's strict mode then requires exactly one button in that row.
		await page.Locator("tbody tr").Filter(new() { Has = page.Locator("span.fw-bold").GetByText(number, new() { Exact = true }) })
			.GetByRole(AriaRole.Button).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = action, Exact = true }).ClickAsync();
		// The dialog is found by its title, which joins the ticket number and the Credit Card
		// tender.
		return page.Locator(".modal-content").Filter(new() { HasText = "Ticket #" + number + " · Credit Card" });
	}

	public new async Task DisposeAsync()
	{
		await base.DisposeAsync();
		// Kill(true) ends each stub's whole process tree, and waiting for exit makes sure it is
		// gone before the fixture is finished.
		foreach (var server in _servers.Where(p => !p.HasExited)) { server.Kill(true); await server.WaitForExitAsync(); }
	}
}

/// <summary>Job 41 (Valor terminal settings, test, settle) and the card jobs on the Valor terminal: 15, 16, 20, 22, 25.</summary>
public sealed class ValorTests(ValorFixture till) : IClassFixture<ValorFixture>
{
	[Fact]
	public async Task RegisterSetupRefusesBadSettingsThenSavesAndTests()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		var card = await till.SetUpValorAsync(page, "1123456789");
		await Expect(ValorFixture.Message(card)).ToHaveTextAsync("The EPI is the 10-digit terminal number starting with 2 (on the terminal's info screen).");

		await Till.FillByLabelAsync(card, "Terminal EPI", ValorFixture.Epi);
		await Till.FillByLabelAsync(card, "Wait for customer (seconds)", "9");
		await card.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		await Expect(ValorFixture.Message(card)).ToHaveTextAsync("Wait for customer is a number of seconds from 10 to 300, or blank for the terminal's own limit.");

		// Clears the out-of-range wait so the next save is not refused, then re-enters every
		// setting with the valid EPI.
		await Till.FillByLabelAsync(card, "Wait for customer (seconds)", "");
		card = await till.SetUpValorAsync(page);
		await Expect(ValorFixture.Message(card)).ToHaveTextAsync("Saved.");
		await Expect(card.GetByText($"Card payments go to Valor terminal {ValorFixture.Epi} (production).")).ToBeVisibleAsync();
		await card.GetByRole(AriaRole.Button, new() { Name = "Test connection" }).ClickAsync();
		// The stub answers with batch details, so only the start of the message is checked.
		await Expect(ValorFixture.Message(card)).ToContainTextAsync($"Valor terminal {ValorFixture.Epi} answered: batch");

		// Returning to Back Office settings also checks the change in the other direction.
		await card.GetByRole(AriaRole.Button, new() { Name = "Use Back Office settings" }).ClickAsync();
		await Expect(card.GetByText("Managed by Back Office")).ToBeVisibleAsync();
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task CardPaymentOnTheOrderScreenIsChargedOnTheTerminal()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await till.SetUpValorAsync(page);
		await ValorFixture.RingAsync(page, "Garlic Bread");
		await till.PayByCardAsync(page, "4242", tip: 1);
		var sale = await till.LastTxnAsync();
		// The stub records the tip apart from the amount, so the Garlic Bread sale shows 4.86 with
		// tip 1.0 rather than 5.86.
		Assert.Equal(("SALE", 4.86, 1.0), (sale.GetProperty("type").GetString(), sale.GetProperty("amount").GetDouble(), sale.GetProperty("tip").GetDouble()));
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task TicketsVoidsACardSaleAndRefundsAnother()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await till.SetUpValorAsync(page);
		await ValorFixture.RingAsync(page, "Garlic Bread");
		// Each test in this class uses its own last four digits (4242, 3737, 6011, 5454, 1111,
		// 0002, 1881, 7777, 2222), because the class-wide fixture keeps every earlier transaction
		// and the Single lookups need exactly one match.
		var voided = await till.PayByCardAsync(page, "3737");
		await ValorFixture.RingAsync(page, "Chicken Wings");
		var refunded = await till.PayByCardAsync(page, "6011");

		var dialog = await ValorFixture.CardActionAsync(page, voided, "Void");
		await dialog.GetByRole(AriaRole.Button, new() { Name = "Void on terminal" }).ClickAsync();
		await Expect(dialog.Locator(".alert-success")).ToHaveTextAsync($"Voided on the terminal. VISA ••••3737. Ticket #{voided} is void.");
		// A void does not add a transaction here; it sets the original sale's voided flag.
		Assert.True((await till.TerminalAsync()).GetProperty("txns").EnumerateArray().Single(t => t.GetProperty("last_four").GetString() == "3737").GetProperty("voided").GetBoolean());

		await page.ReloadAsync();
		dialog = await ValorFixture.CardActionAsync(page, refunded, "Refund");
		// A refund needs a card on the terminal, so one is queued before the button is pressed.
		await till.PresentAsync("6011");
		await dialog.GetByRole(AriaRole.Button, new() { Name = "Refund on terminal" }).ClickAsync();
		// $9.18 is the Chicken Wings ticket, the same amount the tab test charges.
		await Expect(dialog.Locator(".alert-success")).ToHaveTextAsync("Refunded $9.18 to VISA ••••6011 on the terminal.");
		var refund = await till.LastTxnAsync();
		Assert.Equal(("REFUND", 9.18), (refund.GetProperty("type").GetString(), refund.GetProperty("amount").GetDouble()));
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task TabHoldIsChargedAndAStrandedOneIsReleasedOnTheTabsPage()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await till.SetUpValorAsync(page);
		await ValorFixture.RingAsync(page, "Chicken Wings");
		await page.GetByRole(AriaRole.Button, new() { Name = "Tab", Exact = true }).ClickAsync();
		// The hold is an authorization on the terminal, so a card must be presented before Hold a
		// card is pressed.
		await till.PresentAsync("5454");
		await page.GetByRole(AriaRole.Button, new() { Name = "Hold a card" }).ClickAsync();
		await Expect(page.Locator(".modal .alert-success")).ToHaveTextAsync("Card on hold: VISA ••••5454, $50.00.");
		// The $50.00 hold is closed for the ticket's $9.18, and the stub records this as a
		// COMPLETION.
		await page.GetByRole(AriaRole.Button, new() { Name = "Close the tab: charge $9.18" }).ClickAsync();
		await Expect(page.GetByText("Paid. Ready for the next order.")).ToBeVisibleAsync();

		// Paid another way, the second ticket leaves its hold stranded for the Tabs page to release.
		await ValorFixture.RingAsync(page, "Garlic Bread");
		await page.GetByRole(AriaRole.Button, new() { Name = "Tab", Exact = true }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Hold a card" }).ClickAsync();
		await Expect(page.Locator(".modal .alert-success")).ToHaveTextAsync("Card on hold: VISA ••••1111, $50.00.");
		await page.Locator(".modal").GetByRole(AriaRole.Button, new() { Name = "Close", Exact = true }).ClickAsync();
		// Paying by card instead of closing the tab leaves the second $50.00 hold unused, and the
		// Tabs page should then list it.
		await till.PayByCardAsync(page, "1111");
		await Till.GoViaMenuAsync(page, "Tabs");
		var stranded = Till.Card(page, "Card holds to release").Locator("tbody tr");
		await Expect(stranded).ToHaveCountAsync(1);
		await stranded.GetByRole(AriaRole.Button, new() { Name = "Release the hold" }).ClickAsync();
		await Expect(page.GetByText("The $50.00 hold on VISA ••••1111 was voided. The tab is closed.")).ToBeVisibleAsync();
		await Expect(stranded).ToHaveCountAsync(0);

		// The last four are the first hold, its completion, the second hold and the card sale.
		// Releasing a hold sets its voided flag without adding a row, and JsonElement prints
		// booleans as True or False.
		var txns = (await till.TerminalAsync()).GetProperty("txns").EnumerateArray().TakeLast(4)
			.Select(t => $"{t.GetProperty("type")} {t.GetProperty("amount")} {t.GetProperty("voided")}").ToArray();
		// Starts from index 1, so the first hold's AUTH row is left out of the comparison.
		Assert.Equal(["COMPLETION 9.18 False", "AUTH 50 True", "SALE 4.86 False"], txns[1..]);
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task DeclinedCardLeavesTheTicketUnpaid()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await till.SetUpValorAsync(page);
		await ValorFixture.RingAsync(page, "Soup of the Day");
		await page.GetByRole(AriaRole.Button, new() { Name = "Pay $" }).ClickAsync();
		var tender = page.Locator(".modal-content").Filter(new() { HasText = "Tender Ticket" });
		await tender.GetByRole(AriaRole.Button, new() { Name = "Credit Card" }).ClickAsync();
		// decline makes the stub refuse the next charge.
		await till.PresentAsync("0002", decline: true);
		await tender.GetByRole(AriaRole.Button, new() { Name = "Charge card" }).ClickAsync();
		await Expect(tender.Locator(".alert-danger")).ToHaveTextAsync("Card not approved: DECLINED");
		// An enabled Charge card button shows the ticket is still open and can be charged again.
		await Expect(tender.GetByRole(AriaRole.Button, new() { Name = "Charge card" })).ToBeEnabledAsync();
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task BackOfficeTerminalIsRefreshedTestedAndSettled()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		// Gets a fresh enrolment code from the back-office stub, so the till can enrol through its
		// UI.
		var enrol = await till.Http.PostAsJsonAsync(till.BackofficeUrl + "/backoffice/enrol-codes", new { tenant_name = "Valor Test" });
		var code = (await enrol.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()!;
		await Till.GoViaMenuAsync(page, "Register Setup");
		var enrolment = Till.Card(page, "GarmeTo enrolment");
		await Till.FillByLabelAsync(enrolment, "Server", till.BackofficeUrl);
		await Till.FillByLabelAsync(enrolment, "Enrolment code", code);
		await enrolment.GetByRole(AriaRole.Button, new() { Name = "Enrol", Exact = true }).ClickAsync();
		// Enrolment is expected to succeed but report a missing licence. The test still goes on to
		// push a terminal config to the back office.
		await Expect(enrolment.Locator(".alert-danger")).ToContainTextAsync("Enrolled, but no licence was issued");
		(await till.Http.PutAsJsonAsync(till.BackofficeUrl + "/backoffice/device-config/1", new
		{
			epi = ValorFixture.Epi, environment = "production", base_url = till.ValorUrl, label = "Bar terminal",
			app_id = ValorFixture.Key, app_key = ValorFixture.Key, channel_id = ValorFixture.Key, isv = ValorFixture.Key,
		})).EnsureSuccessStatusCode();

		// Whether the card is in local or Back Office mode depends on earlier tests sharing this
		// fixture, so either path is taken to pull the new config.
		var card = Till.Card(page, "Card terminal (Valor)");
		var local = card.GetByRole(AriaRole.Button, new() { Name = "Use Back Office settings" });
		if (await local.IsVisibleAsync()) await local.ClickAsync();
		else await card.GetByRole(AriaRole.Button, new() { Name = "Refresh from Back Office" }).ClickAsync();
		// The label pushed through the back office, "Bar terminal", is what shows up in the till's
		// message and summary.
		await Expect(ValorFixture.Message(card)).ToHaveTextAsync("Valor terminal Bar terminal (production)");
		await Expect(card.GetByText($"Card payments go to Bar terminal (EPI {ValorFixture.Epi}, production).")).ToBeVisibleAsync();
		await card.GetByRole(AriaRole.Button, new() { Name = "Test connection" }).ClickAsync();
		await Expect(ValorFixture.Message(card)).ToContainTextAsync($"Valor terminal {ValorFixture.Epi} answered");

		await ValorFixture.RingAsync(page, "Soup of the Day");
		await till.PayByCardAsync(page, "1881");
		// Reads the open batch number before settling, so the result can be compared as that
		// number plus one.
		var batch = (await till.TerminalAsync()).GetProperty("open_batch").GetInt32();
		await Till.GoViaMenuAsync(page, "Register Setup");
		// card was found earlier on Register Setup; navigating back to that page lets the same
		// locator match again.
		await card.GetByRole(AriaRole.Button, new() { Name = "Settle card batch now" }).ClickAsync();
		await Expect(ValorFixture.Message(card)).ToContainTextAsync($"Batch {batch} settled:");
		Assert.Equal(batch + 1, (await till.TerminalAsync()).GetProperty("open_batch").GetInt32());
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task TipKeyedOnACardSlipIsAdjustedOnTheTerminal()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await till.SetUpValorAsync(page);
		await ValorFixture.RingAsync(page, "Garlic Bread");
		var number = await till.PayByCardAsync(page, "7777");
		await ValorFixture.CardActionAsync(page, number, "Tip");
		// Pressing Tip on a card line opens the Tips page filtered to that ticket by its numeric
		// id.
		await Expect(page).ToHaveURLAsync(new System.Text.RegularExpressions.Regex(@"/Tips\?ticketId=\d+$"));
		var slip = page.Locator("tbody tr:has(input)");
		await Expect(slip).ToContainTextAsync("$4.86");
		// Typed key by key, like the till's tip field elsewhere, rather than filled in one step.
		await slip.Locator("input").PressSequentiallyAsync("3");
		await slip.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		await Expect(page.GetByText("Saved: tip $3.00")).ToBeVisibleAsync();
		var sale = (await till.TerminalAsync()).GetProperty("txns").EnumerateArray().Single(t => t.GetProperty("last_four").GetString() == "7777");
		// Adjusting the tip leaves the sale amount at 4.86 and sets the tip to 3.0 on that same
		// terminal transaction.
		Assert.Equal((4.86, 3.0), (sale.GetProperty("amount").GetDouble(), sale.GetProperty("tip").GetDouble()));
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task SaleVoidedOnTheTerminalItselfIsNoTransactionAndTheTicketVoidNeedsAManager()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await till.SetUpValorAsync(page);
		await ValorFixture.RingAsync(page, "Soup of the Day");
		var number = await till.PayByCardAsync(page, "2222");
		// Someone voids it on the terminal's own keypad; the till is not told.
		var sale = await till.LastTxnAsync();
		(await till.Http.PostAsJsonAsync(till.ValorUrl, new { request = "VOID", epi = ValorFixture.Epi, appid = ValorFixture.Key,
			appkey = ValorFixture.Key, channel_id = ValorFixture.Key, tran_no = sale.GetProperty("tran_no").GetInt32().ToString() })).EnsureSuccessStatusCode();

		var dialog = await ValorFixture.CardActionAsync(page, number, "Void");
		await dialog.GetByRole(AriaRole.Button, new() { Name = "Void on terminal" }).ClickAsync();
		// Once the terminal no longer has the sale, the dialog offers a refund and a void of the
		// ticket only.
		await Expect(dialog.Locator(".alert-warning")).ToContainTextAsync("The terminal has no such sale in its open batch.");
		await Expect(dialog.GetByRole(AriaRole.Button, new() { Name = "Refund instead" })).ToBeVisibleAsync();
		// Voiding only the ticket needs a manager's PIN in the approval dialog before the success
		// message appears.
		await dialog.GetByRole(AriaRole.Button, new() { Name = "Already voided on the terminal: void the ticket only" }).ClickAsync();
		var approval = page.Locator(".modal-content").Filter(new() { HasText = "Approval needed" });
		await Till.KeyPinAsync(page, Till.ManagerPin, approval);
		await approval.GetByRole(AriaRole.Button, new() { Name = "OK", Exact = true }).ClickAsync();
		await Expect(dialog.Locator(".alert-success")).ToHaveTextAsync($"Ticket #{number} is void, matching the terminal.");
		Till.AssertNoErrors(till, errors);
	}
}

/// <summary>Job 25: closing the live day settles the card batch first; a sale of the settled batch can then only be refunded.</summary>
public sealed class ValorEndOfDayTests(ValorFixture till) : IClassFixture<ValorFixture>
{
	/// <summary>
	/// This class has its own fixture and so a fresh terminal, which is why the day's single sale
	/// lands in batch 1 and the open batch becomes 2.
	/// </summary>
	[Fact]
	public async Task ClosingTheDaySettlesTheCardBatchFirst()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await till.SetUpValorAsync(page);
		await ValorFixture.RingAsync(page, "Garlic Bread");
		var number = await till.PayByCardAsync(page, "4000");

		await Till.GoViaMenuAsync(page, "End of Day");
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Close Day" })).ToBeVisibleAsync();
		var clockOut = page.GetByRole(AriaRole.Button, new() { Name = "Clock everyone out" });
		// Clocked-in staff may need clocking out before the day can close, so the button is
		// pressed only when shown.
		if (await clockOut.IsVisibleAsync()) await clockOut.ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Close Day" }).ClickAsync();
		// "Close Day without those tips" when the card slip still waits for a tip.
		await page.GetByRole(AriaRole.Button, new() { NameRegex = new("^(Yes, Close Day|Close Day without those tips)$") }).ClickAsync();
		await Expect(page.GetByText("closed successfully")).ToBeVisibleAsync();
		// Settlement happens during Close Day, so End of Day reports the $4.86 sale as settled in
		// batch 1.
		await Expect(page.Locator(".breakdown-row").Filter(new() { HasText = "Last settled from this till" })).ToContainTextAsync("$4.86 (batch 1)");
		Assert.Equal(2, (await till.TerminalAsync()).GetProperty("open_batch").GetInt32());

		var dialog = await ValorFixture.CardActionAsync(page, number, "Void");
		// Once the batch is settled, a void is refused and only Refund on terminal is offered.
		await Expect(dialog.Locator(".alert-warning")).ToContainTextAsync("This sale was in batch 1, which the terminal has settled, so it can no longer be voided.");
		await Expect(dialog.GetByRole(AriaRole.Button, new() { Name = "Refund on terminal" })).ToBeVisibleAsync();
		Till.AssertNoErrors(till, errors);
	}
}
