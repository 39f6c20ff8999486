using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 22: card tip slips from End of Day — no tip, a tip the reader cannot add, reprint, totals by server and by tender.</summary>
public sealed class TipsTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task SlipsTakeNoTipReprintAndShowTotals()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors, Till.CashierPin);
		await PayByCardAsync(page, "Starters", "Garlic Bread", tip: null);   // $4.86, tip keyed later
		await PayByCardAsync(page, "Drinks", "Soda", tip: "1");              // $2.16 with a $1.00 tip

		// A manager finds the waiting slip from End of Day, and sees everyone's slips.
		await Till.LogoutAsync(page);
		await Till.SignInAsync(page, Till.ManagerPin);
		await Till.GoViaMenuAsync(page, "End of Day");
		await Expect(page.GetByText("1 card slip(s) waiting for a tip")).ToBeVisibleAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Key the tips", Exact = true }).ClickAsync();
		await Expect(page).ToHaveURLAsync("/Tips");
		var slips = page.Locator("tbody tr:has(input)");
		await Expect(slips).ToHaveCountAsync(2);
		await Expect(page.GetByText("1 waiting")).ToBeVisibleAsync();
		var open = slips.Filter(new() { HasText = "Waiting" });
		await Expect(open).ToContainTextAsync("$4.86");

		// No printer is set up: the slip goes to the browser's print window, an iframe holding its text.
		await page.EvaluateAsync("() => { window.printed = []; new MutationObserver(ms => ms.forEach(m => m.addedNodes.forEach(n => "
			+ "{ if (n.tagName === 'IFRAME') window.printed.push(n.contentDocument.body.innerText); }))).observe(document.body, { childList: true }); }");
		await slips.First.Locator("button[title='Print the slip again']").ClickAsync();
		await page.WaitForFunctionAsync("() => window.printed.length > 0");
		var printed = await page.EvaluateAsync<string>("() => window.printed.join('|')");
		Assert.Contains("TIP SLIP", printed);
		Assert.Contains("4.86", printed);

		// Another server's slip: a manager's PIN first. This reader cannot add a tip after the sale.
		var approval = page.Locator(".modal-content").Filter(new() { HasText = "Approval needed" });
		await open.Locator("input").PressSequentiallyAsync("2");
		await open.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		await Till.KeyPinAsync(page, Till.ManagerPin, approval);
		await approval.GetByRole(AriaRole.Button, new() { Name = "OK", Exact = true }).ClickAsync();
		await Expect(page.GetByText("This card reader cannot add a tip after the sale.")).ToBeVisibleAsync();
		await open.Locator("input").FillAsync("");
		await open.GetByRole(AriaRole.Button, new() { Name = "No tip" }).ClickAsync();
		await Till.KeyPinAsync(page, Till.ManagerPin, approval);
		await approval.GetByRole(AriaRole.Button, new() { Name = "OK", Exact = true }).ClickAsync();
		await Expect(page.GetByText("Saved: no tip.")).ToBeVisibleAsync();
		await Expect(page.GetByText("Nothing waiting")).ToBeVisibleAsync();

		var byServer = Till.Card(page, "Tips by server").Locator("table").First.Locator("tbody tr");
		await Expect(byServer).ToHaveCountAsync(1);
		await Expect(byServer).ToContainTextAsync("Demo Cashier");
		await Expect(byServer).ToContainTextAsync("$1.00");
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
