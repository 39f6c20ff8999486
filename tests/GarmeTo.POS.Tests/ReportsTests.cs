/*
 * Checks the daily report, the dashboard and the payments list after cash sales made with
 * CashTill.SellForCashAsync. Each of the three test classes has its own fixture instance. Expected
 * figures follow from menu prices plus 8% tax: Soup 5.00 gives 5.40, Garlic Bread 4.50 gives 4.86,
 * and Chicken Wings 8.50 gives 9.18.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 26: the daily report for a date.</summary>
public sealed class ReportsTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task ReportShowsTheViewedDaysSalesAndPayments()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await CashTill.SellForCashAsync(page, "Soup of the Day");
		await Till.GoViaMenuAsync(page, "Reports");
		var sales = page.Locator(".summary-row");
		// Soup of the Day alone gives net 5.00 and tax 0.40, and the cash breakdown shows the 5.40
		// paid.
		await Expect(sales.Filter(new() { HasText = "Net Sales:" })).ToContainTextAsync("$5.00");
		await Expect(sales.Filter(new() { HasText = "Tax:" })).ToContainTextAsync("$0.40");
		var breakdown = page.Locator(".report-section").Filter(new() { HasText = "Payment Breakdown" });
		await Expect(breakdown.Locator("tbody tr").First).ToContainTextAsync("Cash");
		await Expect(breakdown.Locator("tbody tr").First).ToContainTextAsync("$5.40");

		// The day before has no sales, and its payments are its own.
		await page.GetByRole(AriaRole.Button, new() { Name = "◄" }).ClickAsync();
		await Expect(page.GetByText("No sales data for this date.")).ToBeVisibleAsync();
		// That day must have no payment breakdown section at all, not just an empty one.
		await Expect(breakdown).ToHaveCountAsync(0);
		// Moving forward again must bring back the same day's 5.40 payment.
		await page.GetByRole(AriaRole.Button, new() { Name = "►" }).ClickAsync();
		await Expect(breakdown).ToContainTextAsync("$5.40");
		Till.AssertNoErrors(till, errors);
	}
}

/// <summary>Job 27: the dashboard.</summary>
public sealed class DashboardTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task DashboardShowsTheDaysTicketsSalesAndPayments()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await CashTill.SellForCashAsync(page, "Garlic Bread");
		await CashTill.SellForCashAsync(page, "Soup of the Day");
		await Till.GoViaMenuAsync(page, "Dashboard");
		var rows = page.Locator(".summary-row");
		// Two cash sales mean two tickets, both paid, and two payments.
		await Expect(rows.Filter(new() { HasText = "Total Tickets:" })).ToContainTextAsync("2");
		await Expect(rows.Filter(new() { HasText = "Paid:" })).ToContainTextAsync("2");
		// Net is 4.50 plus 5.00, which is 9.50. Payments are 4.86 plus 5.40, which is 10.26.
		await Expect(rows.Filter(new() { HasText = "Net Sales:" })).ToContainTextAsync("$9.50");
		await Expect(rows.Filter(new() { HasText = "Total Payments:" })).ToContainTextAsync("$10.26");
		await Expect(rows.Filter(new() { HasText = "Payments Taken:" })).ToContainTextAsync("2");
		Till.AssertNoErrors(till, errors);
	}
}

/// <summary>Job 28: the payments list.</summary>
public sealed class PaymentsTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task PaymentsListsTheNewestFirst()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await CashTill.SellForCashAsync(page, "Garlic Bread");
		await CashTill.SellForCashAsync(page, "Chicken Wings");
		await Till.GoViaMenuAsync(page, "Payments");
		var rows = page.Locator("tbody tr");
		// Garlic Bread is sold first and the wings second, so newest first puts 9.18 on top and
		// 4.86 last.
		await Expect(rows).ToHaveCountAsync(2);
		await Expect(rows.First).ToContainTextAsync("Cash");
		await Expect(rows.First).ToContainTextAsync("$9.18");
		await Expect(rows.Last).ToContainTextAsync("$4.86");
		Till.AssertNoErrors(till, errors);
	}
}
