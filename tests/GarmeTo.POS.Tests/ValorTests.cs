using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>The till with the Valor stand-in (stubs/Valor) beside it, started from its build output.</summary>
public sealed class ValorFixture : TillFixture, IAsyncLifetime
{
	public const string Epi = "2123456789";
	public string ValorUrl { get; private set; } = "";
	private Process? _valor;
	private readonly HttpClient _http = new();

	public new async Task InitializeAsync()
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		ValorUrl = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
		l.Stop();
		var dll = Path.Combine(Path.GetDirectoryName(typeof(ValorFixture).Assembly.Location)!.Replace(
			Path.Combine("tests", "GarmeTo.POS.Tests"), Path.Combine("stubs", "Valor")), "Valor.dll");
		_valor = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {ValorUrl}") { RedirectStandardOutput = true });
		await base.InitializeAsync();
	}

	/// <summary>The stand-in terminal's batch report for the test EPI.</summary>
	public async Task<JsonElement> TerminalAsync() => await _http.GetFromJsonAsync<JsonElement>($"{ValorUrl}/terminal/{Epi}");

	/// <summary>The card the customer presents next on the stand-in terminal.</summary>
	public Task PresentAsync(string lastFour, double tip = 0, bool decline = false) =>
		_http.PostAsJsonAsync($"{ValorUrl}/terminal/{Epi}/present", new { lastFour, tip, decline });

	public new async Task DisposeAsync()
	{
		await base.DisposeAsync();
		if (_valor is { HasExited: false }) { _valor.Kill(true); await _valor.WaitForExitAsync(); }
	}
}

/// <summary>Job 41 (Valor terminal settings, test, settle) and the card jobs on the Valor terminal: 15, 16, 20, 22, 25.</summary>
public sealed class ValorTests(ValorFixture till) : IClassFixture<ValorFixture>
{
	private static readonly string Key = new('k', 32);

	/// <summary>Register Setup's local Valor settings, pointed at the stand-in; ends on Register Setup.</summary>
	private async Task<ILocator> SetUpValorAsync(IPage page, string epi = ValorFixture.Epi)
	{
		await Till.GoViaMenuAsync(page, "Register Setup");
		var card = Till.Card(page, "Card terminal (Valor)");
		await Expect(card.GetByRole(AriaRole.Button, new() { Name = "Test connection" })).ToBeVisibleAsync();
		var local = card.GetByRole(AriaRole.Button, new() { Name = "Use local settings (testing)" });
		if (await local.IsVisibleAsync()) await local.ClickAsync();
		await Till.FillByLabelAsync(card, "Terminal EPI", epi);
		await card.Locator("select").SelectOptionAsync("production");
		await Till.FillByLabelAsync(card, "Production address (from Valor)", till.ValorUrl);
		foreach (var label in new[] { "APP ID", "APP Key (this terminal)", "Channel ID", "ISV certificate ID (production)" })
			await Till.FillByLabelAsync(card, label, Key);
		await card.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		return card;
	}

	/// <summary>The Valor card's message line under its buttons.</summary>
	private static ILocator Message(ILocator card) => card.Locator("div.fs-7.mt-2");

	[Fact]
	public async Task RegisterSetupSavesTestsAndSettlesTheTerminal()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		var card = await SetUpValorAsync(page, "1123456789");
		await Expect(Message(card)).ToHaveTextAsync("The EPI is the 10-digit terminal number starting with 2 (on the terminal's info screen).");

		card = await SetUpValorAsync(page);
		await Expect(Message(card)).ToHaveTextAsync("Saved.");
		await Expect(card.GetByText($"Card payments go to Valor terminal {ValorFixture.Epi} (production).")).ToBeVisibleAsync();
		await card.GetByRole(AriaRole.Button, new() { Name = "Test connection" }).ClickAsync();
		await Expect(Message(card)).ToContainTextAsync($"Valor terminal {ValorFixture.Epi} answered: batch");

		await card.GetByRole(AriaRole.Button, new() { Name = "Use Back Office settings" }).ClickAsync();
		await Expect(card.GetByText("Managed by Back Office")).ToBeVisibleAsync();
		Till.AssertNoErrors(till, errors);
	}

	/// <summary>From anywhere: a new ticket on the order screen with <paramref name="item"/> rung up under Starters.</summary>
	private static async Task RingAsync(IPage page, string item)
	{
		await Till.GoViaMenuAsync(page, "POS Menu");
		await page.GetByRole(AriaRole.Button, new() { Name = "Starters" }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = item }).ClickAsync();
	}

	[Fact]
	public async Task CardPaymentOnTheOrderScreenIsChargedOnTheTerminal()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await SetUpValorAsync(page);
		await RingAsync(page, "Garlic Bread");
		await page.GetByRole(AriaRole.Button, new() { Name = "Pay $" }).ClickAsync();
		var tender = page.Locator(".modal-content").Filter(new() { HasText = "Tender Ticket" });
		await tender.GetByRole(AriaRole.Button, new() { Name = "Credit Card" }).ClickAsync();
		await till.PresentAsync("4242", tip: 1);
		await tender.GetByRole(AriaRole.Button, new() { Name = "Charge card" }).ClickAsync();
		await Expect(page.GetByText("Paid. Ready for the next order.")).ToBeVisibleAsync();
		var sale = (await till.TerminalAsync()).GetProperty("txns").EnumerateArray().Last();
		Assert.Equal((4.86, 1.0), (sale.GetProperty("amount").GetDouble(), sale.GetProperty("tip").GetDouble()));
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task TabHoldIsChargedAndAnotherIsReleased()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await SetUpValorAsync(page);
		await RingAsync(page, "Chicken Wings");
		await page.GetByRole(AriaRole.Button, new() { Name = "Tab", Exact = true }).ClickAsync();
		await till.PresentAsync("5454");
		await page.GetByRole(AriaRole.Button, new() { Name = "Hold a card" }).ClickAsync();
		await Expect(page.Locator(".modal .alert-success")).ToHaveTextAsync("Card on hold: VISA ••••5454, $50.00.");
		await page.GetByRole(AriaRole.Button, new() { Name = "Close the tab: charge $9.18" }).ClickAsync();
		await Expect(page.GetByText("Paid. Ready for the next order.")).ToBeVisibleAsync();

		await RingAsync(page, "Garlic Bread");
		await page.GetByRole(AriaRole.Button, new() { Name = "Tab", Exact = true }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Hold a card" }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "The guest pays another way: release the hold" }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Yes, release it" }).ClickAsync();
		await Expect(page.Locator(".modal .alert-success")).ToHaveTextAsync("The $50.00 hold on VISA ••••1111 was voided. The tab is closed.");

		var txns = (await till.TerminalAsync()).GetProperty("txns").EnumerateArray().TakeLast(3)
			.Select(t => $"{t.GetProperty("type")} {t.GetProperty("amount")} {t.GetProperty("voided")}").ToArray();
		Assert.Equal(["COMPLETION 9.18 False", "AUTH 50 True"], txns[1..]);
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task DeclinedCardLeavesTheTicketUnpaid()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await SetUpValorAsync(page);
		await RingAsync(page, "Soup of the Day");
		await page.GetByRole(AriaRole.Button, new() { Name = "Pay $" }).ClickAsync();
		var tender = page.Locator(".modal-content").Filter(new() { HasText = "Tender Ticket" });
		await tender.GetByRole(AriaRole.Button, new() { Name = "Credit Card" }).ClickAsync();
		await till.PresentAsync("0002", decline: true);
		await tender.GetByRole(AriaRole.Button, new() { Name = "Charge card" }).ClickAsync();
		await Expect(tender.Locator(".alert-danger")).ToHaveTextAsync("Card not approved: DECLINED");
		await Expect(tender.GetByRole(AriaRole.Button, new() { Name = "Charge card" })).ToBeEnabledAsync();
		Till.AssertNoErrors(till, errors);
	}
}
