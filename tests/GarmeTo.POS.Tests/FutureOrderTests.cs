/*
 * Browser tests of future orders. MakeFuture rings an item, reads the number from the "Ticket #n"
 * heading and sets the ticket as a future order, using SetWhen when a time is given. Row then
 * finds that ticket on the Future Orders page by an exact match on its first cell. One test moves,
 * sends and cancels two such orders. The other sets an order five minutes ahead and waits for the
 * till to release it to the kitchen by itself.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 17: future orders: make, list, move, send now, cancel, and the release when the time comes.</summary>
public sealed class FutureOrderTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task MakeListMoveSendAndCancel()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		// With no time given, the dialog's default time is kept.
		var sent = await MakeFuture(page, "Garlic Bread", null);
		await page.GetByRole(AriaRole.Button, new() { Name = "New" }).ClickAsync();
		var cancelled = await MakeFuture(page, "Soup of the Day", null);

		await Till.GoViaMenuAsync(page, "Future Orders");
		var row = Row(page, sent);
		await Expect(row).ToContainTextAsync("Upcoming");

		await row.GetByRole(AriaRole.Button, new() { Name = "Move" }).ClickAsync();
		var dialog = page.Locator(".modal-content");
		// A time ten minutes in the past is refused in the dialog, and Move stays disabled.
		await SetWhen(dialog, DateTime.Now.AddMinutes(-10));
		await Expect(dialog.Locator(".alert")).ToHaveTextAsync("Date and time must be later than now.");
		await Expect(dialog.GetByRole(AriaRole.Button, new() { Name = "Move", Exact = true })).ToBeDisabledAsync();
		var when = DateTime.Today.AddDays(2).AddHours(19);
		await SetWhen(dialog, when);
		await dialog.GetByRole(AriaRole.Button, new() { Name = "Move", Exact = true }).ClickAsync();
		// The message uses the format "ddd M/d h:mm tt", so the 19:00 set here reads as 7:00 PM.
		await Expect(page.Locator(".alert-success")).ToHaveTextAsync($"Ticket #{sent}: moved to {when:ddd M/d h:mm tt}.");

		await row.GetByRole(AriaRole.Button, new() { Name = "Send" }).ClickAsync();
		await Expect(page.Locator(".alert-success")).ToHaveTextAsync($"Ticket #{sent}: 1 item sent to the kitchen.");
		await Expect(row).ToContainTextAsync("Sent to kitchen");

		await Row(page, cancelled).GetByRole(AriaRole.Button, new() { Name = "Cancel" }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Cancel the order" }).ClickAsync();
		await Expect(page.Locator(".alert-success")).ToHaveTextAsync($"Ticket #{cancelled} cancelled.");
		// A cancelled order leaves the list entirely.
		await Expect(Row(page, cancelled)).ToHaveCountAsync(0);
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task AnOrderForAFewMinutesAheadIsReleasedByItself()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		// The kitchen starts it the cook time (20 minutes) before its time, so it is due at once.
		var number = await MakeFuture(page, "Chicken Wings", DateTime.Now.AddMinutes(5));
		// The release happens in the background, so this notice is given up to 45 seconds to
		// appear.
		await Expect(page.GetByText($"Future order #{number} sent to the kitchen, for")).ToBeVisibleAsync(new() { Timeout = 45_000 });

		await Till.GoViaMenuAsync(page, "KMS");
		await Expect(page.Locator(".kms-card", new() { HasTextRegex = new($"#{number}\\b") })).ToContainTextAsync("Chicken Wings");
		Till.AssertNoErrors(till, errors);
	}

	/// <summary>Rings <paramref name="item"/> and sets the ticket for <paramref name="when"/> (null: the dialog's tomorrow 6 PM).</summary>
	private static async Task<string> MakeFuture(IPage page, string item, DateTime? when)
	{
		await page.GetByRole(AriaRole.Button, new() { Name = item }).ClickAsync();
		await Expect(page.Locator(".pos-ticket-line", new() { HasText = item })).ToBeVisibleAsync();
		// Splitting "Ticket #12" at '#' gives "12".
		var number = (await page.GetByText(new System.Text.RegularExpressions.Regex(@"^Ticket #\d+$")).InnerTextAsync()).Split('#')[1];
		await page.GetByRole(AriaRole.Button, new() { Name = "Future Order" }).ClickAsync();
		var dialog = page.Locator(".modal-content");
		// The date and time are set only when a time is given.
		if (when is { } w) await SetWhen(dialog, w);
		await dialog.GetByRole(AriaRole.Button, new() { Name = "Set As Future" }).ClickAsync();
		await Expect(page.Locator(".alert-success")).ToContainTextAsync("For ");
		return number;
	}

	private static async Task SetWhen(ILocator dialog, DateTime when)
	{
		var date = dialog.Locator("input[type=date]");
		await date.FillAsync(when.ToString("yyyy-MM-dd"));
		// A change event follows each fill so the dialog takes in the new date before the time is
		// entered.
		await date.DispatchEventAsync("change");
		var time = dialog.Locator("input[type=time]");
		await time.FillAsync(when.ToString("HH:mm"));
		await time.DispatchEventAsync("change");
	}

	/// <summary>
	/// The first cell must equal the number exactly, so ticket 1 does not match the row for ticket
	/// 12.
	/// </summary>
	private static ILocator Row(IPage page, string number) =>
		page.Locator("tbody tr").Filter(new() { Has = page.Locator("td:first-child", new() { HasTextRegex = new($"^{number}$") }) });
}
