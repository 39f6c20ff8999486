/*
 * Browser tests of the End of Day page and of the closed-day lock at Login. ClockOutAndCloseAsync
 * is the shared close sequence: it clocks everyone out so the checklist passes, and only then
 * confirms Close Day; ReopenDayTests reuses it. The tests check the checklist and cash breakdown
 * after one cash sale, close the day and re-run a past day. They also show an open ticket blocking
 * the close, and a manager PIN reopening a closed day.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 25: end of day on a day sold for cash.</summary>
public sealed class EndOfDayTests(TillFixture till) : IClassFixture<TillFixture>
{
	/// <summary>On End of Day: clocks everyone out and closes the business day shown.</summary>
	public static async Task ClockOutAndCloseAsync(IPage page)
	{
		// On arrival Close Day must be disabled; in the callers here, the signed-in employee is
		// still on the clock at that point.
		var close = page.GetByRole(AriaRole.Button, new() { Name = "Close Day" });
		await Expect(close).ToBeDisabledAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Clock everyone out" }).ClickAsync();
		await Expect(page.Locator(".validation-item").Filter(new() { HasText = "Nobody on the clock" })).ToBeVisibleAsync();
		await close.ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Yes, Close Day" }).ClickAsync();
		await Expect(page.Locator(".alert-success").Last).ToContainTextAsync("closed successfully");
	}

	[Fact]
	public async Task ChecksClockOutCloseAndReRunAPastDay()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await CashTill.SellForCashAsync(page, "Garlic Bread");
		await Till.GoViaMenuAsync(page, "End of Day");
		await Expect(page.Locator(".validation-item").Filter(new() { HasText = "1 employee(s) still clocked in" })).ToBeVisibleAsync();
		// The first breakdown row is cash: the single $4.86 sale with a count of 1, allowing any
		// whitespace between the label and the amount.
		await Expect(page.Locator(".breakdown-list .breakdown-row").First).ToHaveTextAsync(new System.Text.RegularExpressions.Regex(@"Cash\s*\$4\.86 \(1\)"));
		await ClockOutAndCloseAsync(page);
		var closed = page.Locator(".closed-days-table tbody tr");
		await Expect(closed).ToHaveCountAsync(1);
		// The closed day's row must show both $4.50 and $4.86. Once the day is closed, the Close
		// Day button is gone from the page.
		await Expect(closed.First).ToContainTextAsync("$4.50");
		await Expect(closed.First).ToContainTextAsync("$4.86");
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Close Day" })).ToHaveCountAsync(0);

		// A past day that was never closed can be re-run; the business date stays.
		var picker = page.Locator("input[type=date]");
		// The starting date is read from the picker, not the machine clock, so the past day chosen
		// is one day before the till's own business date.
		var today = DateTime.ParseExact(await picker.InputValueAsync(), "yyyy-MM-dd", null);
		await picker.FillAsync(today.AddDays(-1).ToString("yyyy-MM-dd"));
		await page.GetByRole(AriaRole.Button, new() { Name = "Go", Exact = true }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Re-run End of Day" }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Yes, Re-run" }).ClickAsync();
		await Expect(page.Locator(".alert-success").Last).ToContainTextAsync("re-run successfully");
		// The re-run adds a second row to the closed days table.
		await Expect(closed).ToHaveCountAsync(2);
		await page.GetByRole(AriaRole.Button, new() { Name = "Back to today" }).ClickAsync();
		// The header shows the date as MM/dd/yyyy, unlike the picker's yyyy-MM-dd.
		await Expect(page.Locator(".business-date")).ToHaveTextAsync("Business Date: " + today.ToString("MM/dd/yyyy"));
		Till.AssertNoErrors(till, errors);
	}
}

/// <summary>End of day refuses a day with a ticket still open.</summary>
public sealed class EndOfDayOpenTicketTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task OpenTicketBlocksTheClose()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		// Ringing Soup of the Day opens a ticket that is never paid.
		await page.GetByRole(AriaRole.Button, new() { NameRegex = new System.Text.RegularExpressions.Regex("^Soup of the Day") }).ClickAsync();
		await Till.GoViaMenuAsync(page, "End of Day");
		await page.GetByRole(AriaRole.Button, new() { Name = "Clock everyone out" }).ClickAsync();
		// Even with everyone clocked out, the open ticket appears as a failing check and Close Day
		// stays disabled.
		await Expect(page.Locator(".validation-item.fail")).ToHaveTextAsync("1 open ticket(s)");
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Close Day" })).ToBeDisabledAsync();
		Till.AssertNoErrors(till, errors);
	}
}

/// <summary>Job 4: a manager reopens a closed business day from Login.</summary>
public sealed class ReopenDayTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task ManagerPinReopensAClosedDay()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.GoViaMenuAsync(page, "End of Day");
		await EndOfDayTests.ClockOutAndCloseAsync(page);
		await Till.LogoutAsync(page);

		await Till.LoginAsync(page, Till.CashierPin);
		// The cashier's login is refused because the day is closed, and a manager reopen button is
		// offered.
		await Expect(page.Locator(".alert-danger")).ToContainTextAsync("is closed");
		await page.GetByRole(AriaRole.Button, new() { Name = "Manager: reopen this day" }).ClickAsync();
		var managerPin = page.GetByPlaceholder("Manager PIN");
		// Three tries are made in turn. A PIN with a letter is invalid, and the cashier PIN is a
		// real PIN that lacks the right to reopen. The manager PIN unlocks the day.
		await managerPin.FillAsync("12a4");
		await page.GetByRole(AriaRole.Button, new() { Name = "Unlock" }).ClickAsync();
		await Expect(page.Locator(".alert-danger")).ToHaveTextAsync("Invalid PIN");
		await managerPin.FillAsync(Till.CashierPin);
		await page.GetByRole(AriaRole.Button, new() { Name = "Unlock" }).ClickAsync();
		await Expect(page.Locator(".alert-danger")).ToContainTextAsync("cannot reopen a day");
		await managerPin.FillAsync(Till.ManagerPin);
		await page.GetByRole(AriaRole.Button, new() { Name = "Unlock" }).ClickAsync();
		// After unlocking, the closed-day notice is gone and the cashier can sign in.
		await Expect(page.GetByText("End of day has been run")).ToHaveCountAsync(0);
		await Till.SignInAsync(page, Till.CashierPin);
		Till.AssertNoErrors(till, errors);
	}
}
