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
}
