using System.Text.RegularExpressions;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Selling for cash and finding a Cash Drawer panel: shared by the cash, end-of-day and report tests.</summary>
public static class CashTill
{
	/// <summary>On the order screen: rings <paramref name="item"/> on a new ticket and pays it with exact cash.</summary>
	public static async Task SellForCashAsync(IPage page, string item)
	{
		await page.GetByRole(AriaRole.Button, new() { NameRegex = new Regex("^" + Regex.Escape(item)) }).ClickAsync();
		await page.Locator("button:visible", new() { HasTextRegex = new Regex(@"Pay \$") }).ClickAsync();
		await page.Locator("button:visible", new() { HasText = "Exact" }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Apply" }).ClickAsync();
		await Expect(page.GetByText("No Ticket", new() { Exact = true })).ToBeVisibleAsync();
	}

	/// <summary>A bordered panel of the Cash Drawer page by its heading.</summary>
	public static ILocator Panel(IPage page, string heading) =>
		page.Locator(".border.rounded").Filter(new() { Has = page.Locator("h6", new() { HasText = heading }) });

	/// <summary>The figure beside <paramref name="label"/> in the drawer summary.</summary>
	public static ILocator Figure(IPage page, string label) =>
		Panel(page, "This drawer today").Locator("div.d-flex").Filter(new() { HasText = label }).Locator("span").Last;

	/// <summary>On the Cash Drawer page: enters a count and the change fund kept, and saves it.</summary>
	public static async Task SaveCountAsync(IPage page, string counted, string keep)
	{
		var count = Panel(page, "Count and close");
		await count.Locator("input").Nth(0).FillAsync(counted);
		await count.Locator("input").Nth(1).FillAsync(keep);
		await count.GetByRole(AriaRole.Button, new() { Name = "Save count" }).ClickAsync();
		await Expect(page.Locator(".alert-success")).ToContainTextAsync("Count saved");
	}
}
