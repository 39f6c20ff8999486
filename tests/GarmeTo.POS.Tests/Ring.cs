using System.Text.RegularExpressions;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Order-screen steps shared by the order, payment and ticket tests.</summary>
public static class Ring
{
	/// <summary>Starts a fresh ticket: saves any ticket on screen with New, then picks <paramref name="occasion"/>.</summary>
	public static async Task StartAsync(IPage page, string occasion = "Dine In")
	{
		var pick = page.GetByRole(AriaRole.Button, new() { Name = occasion, Exact = true });
		if (!await page.GetByText("Select dining occasion").IsVisibleAsync())
			await Bar(page, "New").ClickAsync();
		await pick.ClickAsync();
	}

	/// <summary>Taps menu buttons in turn (categories, items, pizza steps) by their caption.</summary>
	public static async Task TapAsync(IPage page, params string[] captions)
	{
		foreach (var c in captions)
			await page.Locator(".pos-menu-btn, button").Filter(new() { HasTextRegex = new Regex("^\\s*" + Regex.Escape(c) + "\\b") }).First.ClickAsync();
	}

	/// <summary>A button on the bottom action bar.</summary>
	public static ILocator Bar(IPage page, string name) =>
		page.Locator(".pos-action-bar button").Filter(new() { HasTextRegex = new Regex("^\\s*" + Regex.Escape(name)) });

	/// <summary>The ticket's lines.</summary>
	public static ILocator Lines(IPage page) => page.Locator(".pos-ticket-line");

	/// <summary>Checks the ticket footer's Subtotal, Tax and Total.</summary>
	public static async Task ExpectTotalsAsync(IPage page, string subtotal, string tax, string total)
	{
		var footer = page.Locator(".card-footer").Filter(new() { HasText = "Subtotal" });
		await Expect(footer.Locator("div.d-flex").Filter(new() { HasText = "Subtotal" })).ToContainTextAsync(subtotal);
		await Expect(footer.Locator("div.d-flex").Filter(new() { HasText = "Tax" })).ToContainTextAsync(tax);
		await Expect(footer.Locator("div.d-flex").Filter(new() { HasText = "Total" }).Last).ToContainTextAsync(total);
	}

	/// <summary>The order screen's status line.</summary>
	public static ILocator Status(IPage page) => page.Locator(".alert:has(.fa-circle-info)");

	/// <summary>Scans <paramref name="code"/> until <paramref name="shows"/> appears: the page starts listening
	/// for the scanner only after its first render.</summary>
	public static async Task ScanUntilAsync(IPage page, string code, ILocator shows)
	{
		for (var i = 0; i < 20 && !await shows.IsVisibleAsync(); i++)
		{
			await ScanAsync(page, code);
			try { await shows.WaitForAsync(new() { Timeout = 500 }); } catch (TimeoutException) { }
		}
		await Expect(shows).ToBeVisibleAsync();
	}

	/// <summary>A scanner: the code's keys fast, then Enter.</summary>
	public static async Task ScanAsync(IPage page, string code)
	{
		await page.Keyboard.TypeAsync(code);
		await page.Keyboard.PressAsync("Enter");
	}
}
