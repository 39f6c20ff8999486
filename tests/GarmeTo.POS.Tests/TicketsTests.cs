/*
 * Drives the till's web UI through Playwright to check the Tickets page. One test saves an unpaid
 * pasta ticket and shows that a past-only date range hides it. It then finds the ticket by number,
 * views it and pays the exact total. The other test pays a pasta with $20.00 cash and refunds part
 * of it from the Tickets page. Both tests get a signed-in page from the shared fixture, gather
 * browser errors into a list and assert at the end that the list is empty.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 19 (Tickets: find by number and date, view, pay an open one) and job 20 (refund a cash payment).</summary>
public sealed class TicketsTests(TillFixture till) : IClassFixture<TillFixture>
{
	/// <summary>Rings a pasta (12.96 with tax), saves it and opens the Tickets page; returns its number.</summary>
	private static async Task<string> SavedPastaOnTicketsPageAsync(IPage page)
	{
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Mains", "Pasta");
		var number = await Ring.TicketNumberAsync(page);
		await page.GetByRole(AriaRole.Button, new() { Name = "Save", Exact = true }).ClickAsync();
		await Expect(Ring.Status(page)).ToContainTextAsync("Ticket saved.");
		await Till.GoViaMenuAsync(page, "Tickets");
		await Expect(page).ToHaveURLAsync("/Tickets");
		return number;
	}

	/// <summary>Types into the search box (it filters as keys come up) and opens the only row left.</summary>
	private static async Task<ILocator> FindAndViewAsync(IPage page, string number)
	{
		var search = page.GetByPlaceholder("Search...");
		// All but the last character are filled, and the last is sent as a key press so the filter
		// runs; for number "1042", "104" is filled and "2" is pressed.
		await search.FillAsync(number[..^1]);
		await search.PressAsync(number[^1..]);
		// The match is on the exact text of the first cell's span, so a longer number that starts
		// with this one does not match.
		var row = page.Locator($"tbody tr:has(td:first-child > span:text-is('{number}'))");
		// Exactly one row must be left before the row's first button is clicked to open the view;
		// the row locator is returned so later checks can re-read its status.
		await Expect(row).ToHaveCountAsync(1);
		await row.Locator("button").First.ClickAsync();
		return row;
	}

	[Fact]
	public async Task FindsATicketByNumberAndDateViewsItAndPaysIt()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		var number = await SavedPastaOnTicketsPageAsync(page);

		await page.GetByRole(AriaRole.Button, new() { Name = "All", Exact = true }).ClickAsync();
		var from = page.Locator("input[type=date]").First;
		var to = page.Locator("input[type=date]").Last;
		// Both ends of the range are set to the same past day so the list must show "0 tickets";
		// "Today" then brings the new ticket back.
		await to.FillAsync("2020-01-01");
		await from.FillAsync("2020-01-01");
		await Expect(page.GetByText("0 tickets")).ToBeVisibleAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Today", Exact = true }).ClickAsync();

		var row = await FindAndViewAsync(page, number);
		await Expect(row).ToContainTextAsync("Open");
		var view = page.Locator(".modal-content").First;
		await Expect(view).ToContainTextAsync("Ticket #" + number);
		await Expect(view).ToContainTextAsync("Pasta");
		await view.GetByRole(AriaRole.Button, new() { Name = "Pay" }).ClickAsync();
		// The tender dialog is chosen by its title because the view dialog is also a
		// .modal-content on the page.
		var tender = page.Locator(".modal-content").Filter(new() { HasText = "Tender Ticket #" + number });
		await tender.GetByRole(AriaRole.Button, new() { Name = "Exact $12.96" }).ClickAsync();
		await tender.GetByRole(AriaRole.Button, new() { Name = "Apply" }).ClickAsync();
		await Expect(tender).ToContainTextAsync("Ticket PAID");
		await tender.GetByRole(AriaRole.Button, new() { Name = "Done" }).ClickAsync();
		await Expect(row).ToContainTextAsync("Paid");
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task RefundsPartOfACashPaymentAndRefusesMoreThanIsLeft()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Mains", "Pasta");
		var number = await Ring.TicketNumberAsync(page);
		await Ring.Bar(page, "Pay").ClickAsync();
		var tender = page.Locator(".modal-content");
		await tender.GetByRole(AriaRole.Button, new() { Name = "$20.00", Exact = true }).ClickAsync();
		await tender.GetByRole(AriaRole.Button, new() { Name = "Apply" }).ClickAsync();
		await tender.GetByRole(AriaRole.Button, new() { Name = "Done" }).ClickAsync();
		await Expect(Ring.Status(page)).ToContainTextAsync("Ready for the next order.");
		await Till.GoViaMenuAsync(page, "Tickets");
		await Expect(page).ToHaveURLAsync("/Tickets");

		var row = await FindAndViewAsync(page, number);
		var view = page.Locator(".modal-content").First;
		await view.GetByRole(AriaRole.Button, new() { Name = "Refund" }).ClickAsync();
		var refund = page.Locator(".modal-content").Filter(new() { HasText = "Money back from the drawer" });
		var amount = refund.Locator("input[type=number]");
		// Only the $12.96 ticket total can be refunded, not the $20.00 tendered, so 20 is refused.
		await amount.FillAsync("20");
		await refund.GetByRole(AriaRole.Button, new() { Name = "Refund" }).ClickAsync();
		await Expect(refund).ToContainTextAsync("Enter an amount up to $12.96.");
		await amount.FillAsync("5");
		await refund.GetByPlaceholder("Wrong order").FillAsync("cold pasta");
		await refund.GetByRole(AriaRole.Button, new() { Name = "Refund" }).ClickAsync();
		await Expect(refund).ToContainTextAsync("Refunded $5.00 (Cash).");
		await refund.GetByRole(AriaRole.Button, new() { Name = "Done" }).ClickAsync();
		await Expect(view).ToContainTextAsync("cold pasta");
		// After the $5.00 refund, $12.96 − $5.00 = $7.96; \s* lets any whitespace come between the
		// label and the amount.
		await Expect(view).ToContainTextAsync(new System.Text.RegularExpressions.Regex(@"Net collected \(incl\. tips\)\s*\$7\.96"));
		// The status reads "Part refunded" because the $5.00 refunded is less than the $12.96
		// paid.
		await Expect(row).ToContainTextAsync("Part refunded");
		Till.AssertNoErrors(till, errors);
	}
}
