/*
 * Sells Chicken Wings for cash, then checks Gross Sales and an empty Counted Cash on the GarmeTo
 * sheet. It then saves a $10 count on the Cash Drawer page and expects the sheet's Over/Short tab
 * to show that count.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 24: the GarmeTo sheet follows the day's sales and the drawer count.</summary>
public sealed class GarmeToTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task SheetFollowsSalesAndTheCount()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await CashTill.SellForCashAsync(page, "Chicken Wings");
		await Till.GoViaMenuAsync(page, "GarmeTo");
		var rows = page.Locator("table tbody tr");
		await Expect(rows.Filter(new() { HasText = "Gross Sales" })).ToContainTextAsync("$8.50");
		await page.Locator("a.nav-link", new() { HasText = "Over/Short" }).ClickAsync();
		await Expect(rows.Filter(new() { HasText = "Counted Cash" })).ToContainTextAsync("$0.00");

		await page.GetByRole(AriaRole.Button, new() { Name = "Cash Drawer" }).ClickAsync();
		await Expect(page).ToHaveURLAsync("/CashDrawer");
		// A $10 count is saved with no change fund kept.
		await CashTill.SaveCountAsync(page, "10", "0");
		await page.GetByRole(AriaRole.Button, new() { Name = "GarmeTo", Exact = true }).ClickAsync();
		await page.Locator("a.nav-link", new() { HasText = "Over/Short" }).ClickAsync();
		await Expect(rows.Filter(new() { HasText = "Counted Cash" })).ToContainTextAsync("$10.00");
		// $10.00 counted and $0.82 over means the sheet expects $9.18 in cash (10.00 − 0.82).
		await Expect(rows.Filter(new() { HasText = "Over/Short" })).ToContainTextAsync("$0.82");
		Till.AssertNoErrors(till, errors);
	}
}
