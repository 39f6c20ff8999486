using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 22: card tip slips — no tip, a tip the reader cannot add, reprint, totals by server and by tender.</summary>
public sealed class TipsTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task SlipsTakeNoTipReprintAndShowTotals()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors, Till.CashierPin);
		await PayByCardAsync(page, "Starters", "Garlic Bread", tip: null);   // $4.86, tip keyed later
		await PayByCardAsync(page, "Drinks", "Soda", tip: "1");              // $2.16 with a $1.00 tip

		await page.GotoAsync("/Tips");
		var slips = page.Locator("tbody tr:has(input)");
		await Expect(slips).ToHaveCountAsync(2);
		await Expect(page.GetByText("1 waiting")).ToBeVisibleAsync();
		var open = slips.Filter(new() { HasText = "Waiting" });
		await Expect(open).ToContainTextAsync("$4.86");

		// This reader cannot add a tip after the sale; "no tip" is kept.
		await open.Locator("input").PressSequentiallyAsync("2");
		await open.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		await Expect(page.GetByText("This card reader cannot add a tip after the sale.")).ToBeVisibleAsync();
		await open.Locator("input").FillAsync("");
		await open.GetByRole(AriaRole.Button, new() { Name = "No tip" }).ClickAsync();
		await Expect(page.GetByText("Saved: no tip.")).ToBeVisibleAsync();
		await Expect(page.GetByText("Nothing waiting")).ToBeVisibleAsync();

		await page.EvaluateAsync("() => { window.printed = []; window.printReceiptText = t => window.printed.push(t); }");
		await slips.First.Locator("button[title='Print the slip again']").ClickAsync();
		await page.WaitForFunctionAsync("() => window.printed.length > 0");
		var printed = await page.EvaluateAsync<string>("() => window.printed.join('|')");
		Assert.Contains("TIP SLIP", printed);
		Assert.Contains("4.86", printed);

		var byServer = Till.Card(page, "Tips by server").Locator("tbody tr");
		await Expect(byServer).ToHaveCountAsync(1);
		await Expect(byServer).ToContainTextAsync("Demo Cashier");
		await Expect(byServer).ToContainTextAsync("$1.00");

		// A manager sees everyone's slips and the totals by tender.
		await page.GotoAsync("/PosMenu");
		await Till.LogoutAsync(page);
		await Till.SignInAsync(page, Till.ManagerPin);
		await page.GotoAsync("/Tips");
		await Expect(slips).ToHaveCountAsync(2);
		var byTender = page.Locator("h3:text('Tips by tender') + table tbody tr");
		await Expect(byTender).ToHaveCountAsync(1);
		await Expect(byTender).ToContainTextAsync("Credit Card");
		await Expect(byTender).ToContainTextAsync("$1.00");
		Till.AssertNoErrors(till, errors);
	}

	/// <summary>Rings one item and pays it with the Credit Card pay type at the till (no reader set up).</summary>
	private static async Task PayByCardAsync(IPage page, string menu, string item, string? tip)
	{
		await page.GetByRole(AriaRole.Button, new() { Name = menu, Exact = true }).ClickAsync();
		await page.Locator($".pos-menu-btn:has(.btn-caption:text-is('{item}'))").ClickAsync();
		await page.Locator("button.pos-action-pay").ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Credit Card", Exact = true }).ClickAsync();
		if (tip != null)
		{
			var other = page.GetByPlaceholder("Other");
			await other.FillAsync(tip);
			await other.DispatchEventAsync("change");
		}
		await page.GetByRole(AriaRole.Button, new() { Name = "Apply" }).ClickAsync();
		await Expect(page.GetByText("Paid.")).ToBeVisibleAsync();
	}
}
