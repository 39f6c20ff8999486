/*
 * Tests the time clock: clocking in at sign-in and out at sign-out with declared tips, the Login
 * pad's clock-out-only path, and the manager's Time Clock page, where punches are added, edited
 * and deleted, each change goes into a trail, and someone on the clock is clocked out. The tests
 * share the class's Host, so clock state carries from one to the next. Within the admin test each
 * step relies on the one before it: the punch row found after adding is the one that is edited and
 * then deleted.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Jobs 33, 34 and Login's clock-out-only path (job 4): the time clock and its admin page.</summary>
public sealed class TimeClockTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task ClockInThenClockOutDeclaringTipsShowsOnAdminPage()
	{
		var errors = new List<string>();
		// OpenLoginAsync with LoginAsync instead of SignInAsync, so the clock-in prompt is
		// required rather than optional.
		var page = await till.OpenLoginAsync(errors);
		await Till.LoginAsync(page, Till.CashierPin);
		await Expect(page).ToHaveURLAsync("/TimeClock?mode=in");
		await page.GetByRole(AriaRole.Button, new() { Name = "Clock in" }).ClickAsync();
		await Expect(page).ToHaveURLAsync("/PosMenu");

		await page.GetByRole(AriaRole.Button, new() { Name = "Logout" }).ClickAsync();
		await Expect(page).ToHaveURLAsync("/TimeClock?mode=out");
		var tips = page.GetByPlaceholder("0.00");
		// Tips that are not a number are refused with a message, and the page stays on clock-out.
		await tips.FillAsync("abc");
		await page.GetByRole(AriaRole.Button, new() { Name = "Clock out" }).ClickAsync();
		await Expect(page.Locator(".alert-danger")).ToHaveTextAsync("Enter the tips as a number, like 12.50.");
		await tips.FillAsync("12.50");
		await page.GetByRole(AriaRole.Button, new() { Name = "Clock out" }).ClickAsync();
		await Expect(page.GetByText("Clocked out at")).ToBeVisibleAsync();
		await Expect(page).ToHaveURLAsync("/Login");

		await Till.SignInAsync(page, Till.ManagerPin);
		await Till.GoViaMenuAsync(page, "Time Clock");
		var row = Till.Card(page, "Punches").Locator("tbody tr").Filter(new() { HasText = "Demo Cashier" });
		// Expects a single Demo Cashier punch row, showing the tips as declared.
		await Expect(row).ToHaveCountAsync(1);
		await Expect(row).ToContainTextAsync("$12.50");
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task ClockOutOnlyFromLoginPad()
	{
		var errors = new List<string>();
		// SignInAsync clocks the manager in if asked, and LogoutAsync signs out while staying on
		// the clock, so the manager is still clocked in on the Login pad.
		var page = await till.OpenSignedInAsync(errors, Till.ManagerPin);
		await Till.LogoutAsync(page);

		var toggle = page.GetByRole(AriaRole.Button, new() { Name = "Clock out" });
		await toggle.ClickAsync();
		// The toggle changes its own caption, which is why the same locator is used to check it.
		await Expect(toggle).ToHaveTextAsync("Enter your PIN to clock out");
		await Till.LoginAsync(page, Till.ManagerPin);
		// With the toggle on, the PIN leads to clock-out instead of the order screen.
		await Expect(page).ToHaveURLAsync("/TimeClock?mode=out");
		// Login's own "Clock out" toggle stays on screen until the time clock is drawn.
		await Expect(page.GetByRole(AriaRole.Heading, new() { Name = "Clock out" })).ToBeVisibleAsync();
		// Once the heading shows, the Login toggle has gone, so this locator matches a single
		// button, as Playwright's strict mode requires.
		await page.GetByRole(AriaRole.Button, new() { Name = "Clock out" }).ClickAsync();
		await Expect(page).ToHaveURLAsync("/Login");

		// Off the clock already: the clock-out path says so and signs out.
		await page.GetByRole(AriaRole.Button, new() { Name = "Clock out" }).ClickAsync();
		// The toggle is turned on again before the same PIN is keyed.
		await Till.LoginAsync(page, Till.ManagerPin);
		await Expect(page.GetByText("You were not clocked in.")).ToBeVisibleAsync();
		await Expect(page).ToHaveURLAsync("/Login");
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task AdminAddsEditsDeletesPunchesWithTrailAndClocksOut()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors, Till.ManagerPin);
		await Till.GoViaMenuAsync(page, "Time Clock");
		var onClock = Till.Card(page, "On the clock now");
		await Expect(onClock).ToContainTextAsync("Demo Manager");
		// The first alert in any card body carries the result of every action below.
		var message = page.Locator(".card-body .alert").First;

		// The add row is the row whose direct child div holds the Add punch button.
		var add = page.Locator(".row:has(> div > button:text-is('Add punch'))");
		await add.GetByRole(AriaRole.Button, new() { Name = "Add punch" }).ClickAsync();
		// Adding without choosing an employee is refused.
		await Expect(message).ToHaveTextAsync("Choose an employee.");

		await add.Locator("select").SelectOptionAsync(new SelectOptionValue { Label = "Demo Cashier" });
		var inputs = add.Locator("input");
		// The first input is left as it is; the second to fourth take start time, end time and
		// tips.
		await SetAsync(inputs.Nth(1), "09:00");
		await SetAsync(inputs.Nth(2), "17:00");
		await SetAsync(inputs.Nth(3), "20");
		await add.GetByRole(AriaRole.Button, new() { Name = "Add punch" }).ClickAsync();
		await Expect(message).ToHaveTextAsync("Punch added.");
		// The row is found by employee and start time; the start is not edited, so the same
		// locator still finds it after the edit.
		var row = Till.Card(page, "Punches").Locator("tbody tr").Filter(new() { HasText = "Demo Cashier" }).Filter(new() { HasText = "9:00 AM" });
		await Expect(row).ToContainTextAsync("5:00 PM");
		// Hours are end minus start: 17:00 − 09:00 = 8.00.
		await Expect(row).ToContainTextAsync("8.00");
		await Expect(row).ToContainTextAsync("$20.00");

		await row.Locator("button[title=Edit]").ClickAsync();
		// Only the row being edited has the bg-light-warning class; here its second and third
		// inputs are the end time and the tips.
		var editing = page.Locator("tr.bg-light-warning");
		await SetAsync(editing.Locator("input").Nth(1), "18:00");
		await SetAsync(editing.Locator("input").Nth(2), "25");
		await editing.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		await Expect(message).ToContainTextAsync("updated");
		await Expect(row).ToContainTextAsync("6:00 PM");
		// Moving the end to 18:00 gives 18:00 − 09:00 = 9.00 hours.
		await Expect(row).ToContainTextAsync("9.00");
		await Expect(row).ToContainTextAsync("$25.00");

		await row.Locator("button[title=Delete]").ClickAsync();
		// Deleting takes two clicks: Delete, then the Delete? confirmation.
		await row.GetByRole(AriaRole.Button, new() { Name = "Delete?" }).ClickAsync();
		await Expect(message).ToContainTextAsync("deleted");
		await Expect(row).ToHaveCountAsync(0);

		var trail = Till.Card(page, "Changes this range").Locator("tbody tr");
		// Three entries, newest first: delete, edit, add; the edit entry shows the punch before
		// and after.
		await Expect(trail).ToHaveCountAsync(3);
		await Expect(trail.Nth(0)).ToContainTextAsync("delete");
		await Expect(trail.Nth(1)).ToContainTextAsync("edit");
		await Expect(trail.Nth(1)).ToContainTextAsync("9:00 AM – 5:00 PM · $20.00");
		await Expect(trail.Nth(1)).ToContainTextAsync("9:00 AM – 6:00 PM · $25.00");
		await Expect(trail.Nth(2)).ToContainTextAsync("add");
		// Each entry names who made the change, here the manager.
		await Expect(trail.Nth(0)).ToContainTextAsync("Demo Manager");

		// The manager, clocked in by signing in, is clocked out from the On the clock now card.
		await onClock.GetByRole(AriaRole.Button, new() { Name = "Clock out" }).ClickAsync();
		await Expect(message).ToHaveTextAsync("Demo Manager clocked out.");
		await Expect(onClock).ToContainTextAsync("Nobody is clocked in.");
		Till.AssertNoErrors(till, errors);
	}

	/// <summary>
	/// Fills and then fires change, so inputs that commit on change keep the value.
	/// </summary>
	private static async Task SetAsync(ILocator input, string value)
	{
		await input.FillAsync(value);
		await input.DispatchEventAsync("change");
	}
}
