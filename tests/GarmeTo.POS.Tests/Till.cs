using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>What a user does again and again on the till: shared by the job tests.
/// Addresses are checked with Expect(page).ToHaveURLAsync, which asks the browser: WaitForURLAsync
/// reads the address and then listens for navigations, and misses one that lands in between.</summary>
public static class Till
{
	public const string ManagerPin = "1234";
	public const string CashierPin = "5678";

	/// <summary>Opens "/", loading the sample menu on the first run, and ends on the PIN pad.</summary>
	public static async Task<IPage> OpenLoginAsync(this TillFixture till, List<string> errors)
	{
		var page = await till.OpenAsync("/", errors);
		await Expect(page).ToHaveURLAsync(new System.Text.RegularExpressions.Regex("/(Welcome|Login|PosMenu)$"));
		if (page.Url.EndsWith("/Welcome"))
		{
			await page.GetByText("Load the sample menu").ClickAsync();
			await Expect(page).ToHaveURLAsync("/Login");
		}
		else if (page.Url.EndsWith("/PosMenu"))
			await LogoutAsync(page); // still signed in from an earlier test of the class
		return page;
	}

	/// <summary>Opens the till and signs in with <paramref name="pin"/>; ends on /PosMenu.</summary>
	public static async Task<IPage> OpenSignedInAsync(this TillFixture till, List<string> errors, string pin = ManagerPin)
	{
		var page = await till.OpenLoginAsync(errors);
		await SignInAsync(page, pin);
		return page;
	}

	/// <summary>Signs in on the PIN pad, clocking in when the time clock asks; ends on /PosMenu.</summary>
	public static async Task SignInAsync(IPage page, string pin)
	{
		await LoginAsync(page, pin);
		await Expect(page).ToHaveURLAsync(new System.Text.RegularExpressions.Regex("/(TimeClock\\?mode=in|PosMenu)$"));
		if (page.Url.Contains("/TimeClock"))
		{
			await page.GetByRole(AriaRole.Button, new() { Name = "Clock in" }).ClickAsync();
			await Expect(page).ToHaveURLAsync("/PosMenu");
		}
	}

	/// <summary>The header's Logout, staying on the clock when the time clock asks; ends on /Login.</summary>
	public static async Task LogoutAsync(IPage page)
	{
		await page.GetByRole(AriaRole.Button, new() { Name = "Logout" }).ClickAsync();
		await Expect(page).ToHaveURLAsync(new System.Text.RegularExpressions.Regex("/(TimeClock\\?mode=out|Login)$"));
		if (page.Url.Contains("/TimeClock"))
		{
			await page.GetByRole(AriaRole.Button, new() { Name = "Just sign out, stay on the clock" }).ClickAsync();
			await Expect(page).ToHaveURLAsync("/Login");
		}
	}

	/// <summary>Keys <paramref name="pin"/> on the on-screen pad and presses the sign-in key.</summary>
	public static async Task LoginAsync(IPage page, string pin)
	{
		await KeyPinAsync(page, pin);
		await page.Locator("button:has(.fa-right-to-bracket)").ClickAsync();
	}

	/// <summary>Taps the digits of <paramref name="pin"/> on whichever PIN pad is showing.</summary>
	public static async Task KeyPinAsync(IPage page, string pin, ILocator? scope = null)
	{
		foreach (var d in pin)
			await (scope ?? page.Locator("body")).GetByRole(AriaRole.Button, new() { Name = d.ToString(), Exact = true }).ClickAsync();
	}

	/// <summary>Opens the header's Menu popup and goes to <paramref name="title"/>.</summary>
	public static async Task GoViaMenuAsync(IPage page, string title)
	{
		await page.GetByRole(AriaRole.Button, new() { Name = "Menu", Exact = true }).ClickAsync();
		await page.Locator(".app-nav-item").Filter(new() { HasText = title }).First.ClickAsync();
	}

	/// <summary>Fills a Settings/RegisterSetup field found by its label and commits it (change event).</summary>
	public static async Task FillByLabelAsync(ILocator scope, string label, string value)
	{
		var input = scope.Locator($"div:has(> label:text-is('{label}')) > input").First;
		await input.FillAsync(value);
		await input.DispatchEventAsync("change");
	}

	/// <summary>Turns till mode on in Register Setup; returns its card.</summary>
	public static async Task<ILocator> TurnOnTillModeAsync(IPage page)
	{
		await GoViaMenuAsync(page, "Register Setup");
		var tillMode = Card(page, "Till mode");
		await tillMode.GetByLabel("Till mode on this machine").CheckAsync();
		await tillMode.GetByRole(AriaRole.Button, new() { Name = "Apply" }).ClickAsync();
		await Expect(tillMode).ToContainTextAsync("Till mode on: full screen, guarded close.");
		return tillMode;
	}

	/// <summary>A card on the page by its title text.</summary>
	public static ILocator Card(IPage page, string title) =>
		page.Locator(".card").Filter(new() { Has = page.Locator(".card-title", new() { HasText = title }) });

	public static void AssertNoErrors(TillFixture till, List<string> errors)
	{
		Assert.Empty(errors);
		Assert.DoesNotContain(till.HostLog.Lines, l => l.Contains("fail:") || l.Contains("Unhandled exception") || l.Contains("EntryPointNotFound"));
	}
}
