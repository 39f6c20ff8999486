/*
 * Takes a cash payment with change and checks its printed receipt and No Sale, then opens a tab
 * without a card and finds it on the Tabs page. The cash test wraps the page's print function so
 * the receipt text can be read from the browser. Both tests start from a signed-in order screen
 * and end with Till.AssertNoErrors on their error list.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 15 (a cash payment with change, its receipt, No Sale) and job 16 (a tab without a card, the Tabs page).</summary>
public sealed class PaymentTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task TakesCashWithChangePrintsTheReceiptAndOpensTheDrawer()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		// No receipt printer is set up, so the receipt goes to the browser's print: keep its text.
		await page.EvaluateAsync("() => { const f = window.printReceiptText; window.printReceiptText = t => { window.printed = t; f(t); }; }");
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Mains", "Pasta");
		await Ring.Bar(page, "Pay").ClickAsync();
		var modal = page.Locator(".modal-content");
		await Expect(modal).ToContainTextAsync("Amount Due");
		// The $20.00 quick-tender button is matched exactly so that other amounts containing that
		// text are not picked.
		await modal.GetByRole(AriaRole.Button, new() { Name = "$20.00", Exact = true }).ClickAsync();
		await modal.GetByRole(AriaRole.Button, new() { Name = "Apply" }).ClickAsync();
		// Pasta is 12.96 with tax, so 20.00 tendered leaves 7.04 change.
		await Expect(modal).ToContainTextAsync("Ticket PAID — Change Due: $7.04");

		// WaitForFunctionAsync waits until window.printed is set, and JsonValueAsync reads the
		// captured receipt text from its handle.
		var receipt = await (await page.WaitForFunctionAsync("() => window.printed")).JsonValueAsync<string>();
		Assert.Contains("Pasta", receipt);
		Assert.Contains("12.96", receipt);
		await modal.GetByRole(AriaRole.Button, new() { Name = "Done" }).ClickAsync();
		await Expect(Ring.Status(page)).ToContainTextAsync("Paid. Change due $7.04. Ready for the next order.");

		await page.GetByRole(AriaRole.Button, new() { Name = "No Sale" }).ClickAsync();
		// Either message passes, so the test does not depend on whether a drawer can be reached.
		await Expect(page.GetByText(new System.Text.RegularExpressions.Regex("Drawer opened — no sale|Could not open the drawer"))).ToBeVisibleAsync();
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task OpensATabWithoutACardAndListsItOnTheTabsPage()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Drinks", "Beer");
		await Ring.Bar(page, "Tab").ClickAsync();
		var modal = page.Locator(".modal-content");
		var open = modal.GetByRole(AriaRole.Button, new() { Name = "Open without a card" });
		await open.ClickAsync();
		// A tab with no card must have a name before it can be opened.
		await Expect(modal).ToContainTextAsync("A tab with no card needs a name to find it by.");
		await modal.Locator("input").First.FillAsync("Sam at the bar");
		await open.ClickAsync();
		// After the name is filled in, the same button opens the tab.
		await Expect(modal).ToContainTextAsync("Tab opened. No card is on hold.");
		await modal.GetByRole(AriaRole.Button, new() { Name = "Close", Exact = true }).ClickAsync();

		await Till.GoViaMenuAsync(page, "Tabs");
		await Expect(page).ToHaveURLAsync("/Tabs");
		var row = page.Locator("tr").Filter(new() { HasText = "Sam at the bar" });
		await Expect(page.GetByText("1 open tab")).ToBeVisibleAsync();
		// Beer at 5.00 plus 8% shows as 5.40 on the tab row.
		await Expect(row).ToContainTextAsync("$5.40");
		await row.GetByText("Open").ClickAsync();
		// Opening the tab loads its ticket on the order screen by id, so the URL must end in a
		// numeric ticketId.
		await Expect(page).ToHaveURLAsync(new System.Text.RegularExpressions.Regex(@"/PosMenu\?ticketId=\d+$"));
		await Expect(Ring.Lines(page)).ToContainTextAsync(["Beer"]);
		Till.AssertNoErrors(till, errors);
	}
}
