/*
 * Tests PIN management on the Settings page: a manager resets another employee's PIN, that
 * employee then changes it, and every form refusal is shown. Each step targets a Settings card by
 * title through Till.Card and fills it by label. Signing out and back in proves which PIN is in
 * force after each change. The tests share one fixture: the first changes only the cashier's PIN,
 * and the second leaves the manager's PIN unchanged.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 35: a manager resets an employee's PIN; the employee changes their own.</summary>
public sealed class PinTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task ResetAndChangedPinsSignIn()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.GoViaMenuAsync(page, "Settings");
		var reset = Till.Card(page, "Reset Employee PIN");
		// The employee is chosen by the option's visible label in the card's select.
		await reset.Locator("select").SelectOptionAsync(new SelectOptionValue { Label = "Demo Cashier (Cashier)" });
		await Till.FillByLabelAsync(reset, "New PIN", "1357");
		await Till.FillByLabelAsync(reset, "Confirm New PIN", "1357");
		await reset.GetByRole(AriaRole.Button, new() { Name = "Reset PIN" }).ClickAsync();
		await Expect(reset.Locator(".alert")).ToHaveTextAsync("PIN reset for Demo Cashier.");
		// Signing out here lets the next step prove the reset PIN works.
		await Till.LogoutAsync(page);

		// 1357 now signs in the cashier, whose own Change My PIN card is then used.
		await Till.SignInAsync(page, "1357");
		await Till.GoViaMenuAsync(page, "Settings");
		var mine = Till.Card(page, "Change My PIN");
		await Till.FillByLabelAsync(mine, "Current PIN", "1357");
		await Till.FillByLabelAsync(mine, "New PIN", "2468");
		await Till.FillByLabelAsync(mine, "Confirm New PIN", "2468");
		await mine.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		await Expect(mine.Locator(".alert")).ToHaveTextAsync("PIN changed successfully.");
		await Till.LogoutAsync(page);

		// The old PIN 1357 must now be refused, and 2468 must sign in.
		await Till.LoginAsync(page, "1357");
		await Expect(page.Locator(".alert-danger")).ToBeVisibleAsync();
		await Till.SignInAsync(page, "2468");
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task PinFormsRefuseIncompleteMismatchedAndWrongPins()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.GoViaMenuAsync(page, "Settings");
		var mine = Till.Card(page, "Change My PIN");
		var save = mine.GetByRole(AriaRole.Button, new() { Name = "Save" });
		var message = mine.Locator(".alert");

		// Save with every field empty gives the fill-in message first.
		await save.ClickAsync();
		await Expect(message).ToHaveTextAsync("Please fill in all fields.");
		await Till.FillByLabelAsync(mine, "Current PIN", Till.ManagerPin);
		await Till.FillByLabelAsync(mine, "New PIN", "4444");
		await Till.FillByLabelAsync(mine, "Confirm New PIN", "4445");
		await save.ClickAsync();
		await Expect(message).ToHaveTextAsync("New PIN and confirmation do not match.");
		// The letter a makes the matching new PIN non-numeric.
		await Till.FillByLabelAsync(mine, "New PIN", "44a4");
		await Till.FillByLabelAsync(mine, "Confirm New PIN", "44a4");
		await save.ClickAsync();
		await Expect(message).ToHaveTextAsync("PIN must be numeric.");
		// A wrong current PIN with a valid, matching new PIN must still fail, and the message only
		// has to contain Failed.
		await Till.FillByLabelAsync(mine, "Current PIN", "9999");
		await Till.FillByLabelAsync(mine, "New PIN", "4444");
		await Till.FillByLabelAsync(mine, "Confirm New PIN", "4444");
		await save.ClickAsync();
		await Expect(message).ToContainTextAsync("Failed");

		var reset = Till.Card(page, "Reset Employee PIN");
		// Reset PIN with no employee selected is refused.
		await reset.GetByRole(AriaRole.Button, new() { Name = "Reset PIN" }).ClickAsync();
		await Expect(reset.Locator(".alert")).ToHaveTextAsync("Please select an employee.");

		// The refused change left the manager's PIN as it was.
		await Till.LogoutAsync(page);
		await Till.SignInAsync(page, Till.ManagerPin);
		Till.AssertNoErrors(till, errors);
	}
}
