/*
 * Drives the Settings and Register Setup pages as the manager, checking that POS configuration
 * switches change what the menu popup and order screen offer, and that register and database
 * settings are kept or refused. Each test opens a fresh page on the Host this class shares,
 * collects browser errors into a list, and ends with AssertNoErrors, which also scans the Host's
 * log. The switch test turns two switches off and then back on, so the shared Host ends with them
 * on. SwitchAsync ticks the named switches inside the POS Configuration card and waits for the
 * save to be confirmed.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 37 (POS configuration switches) and job 38 (register number, database location).</summary>
public sealed class SetupTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task FeatureSwitchesRuleMenuAndOrderScreen()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		// Park is confirmed before anything changes, so its absence later comes from the switch
		// and not from a default.
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Park" })).ToBeVisibleAsync();
		await Till.GoViaMenuAsync(page, "Settings");
		// SwitchAsync waits for "Configuration saved.", so the next screen is drawn with the new
		// settings.
		await SwitchAsync(page, false, "Future Orders", "Park/Hold Tickets");

		await page.GetByRole(AriaRole.Button, new() { Name = "Menu", Exact = true }).ClickAsync();
		var items = page.Locator(".app-nav-item");
		// Customers acts as a control: the popup is open and filled in, so a count of 0 for Future
		// Orders means hidden, not yet to be drawn.
		await Expect(items.Filter(new() { HasText = "Customers" })).ToBeVisibleAsync();
		await Expect(items.Filter(new() { HasText = "Future Orders" })).ToHaveCountAsync(0);
		await items.Filter(new() { HasText = "POS Menu" }).ClickAsync();
		// Waiting for Pay first means the order screen has rendered before Park's count of 0 is
		// checked.
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Pay" })).ToBeVisibleAsync();
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Park" })).ToHaveCountAsync(0);

		await Till.GoViaMenuAsync(page, "Settings");
		// Turns both switches back on so the shared Host is left as it started.
		await SwitchAsync(page, true, "Future Orders", "Park/Hold Tickets");
		await page.GetByRole(AriaRole.Button, new() { Name = "Menu", Exact = true }).ClickAsync();
		await Expect(items.Filter(new() { HasText = "Future Orders" })).ToBeVisibleAsync();
		Till.AssertNoErrors(till, errors);
	}

	/// <summary>
	/// Each switch is found by its exact label text (text-is), so a label is not matched by a
	/// longer one that contains it; SetCheckedAsync leaves a switch that is already in the wanted
	/// state as it is.
	/// </summary>
	private static async Task SwitchAsync(IPage page, bool on, params string[] labels)
	{
		var config = page.Locator(".card").Filter(new() { HasText = "POS Configuration" });
		foreach (var label in labels)
			await config.Locator(".form-check", new() { Has = page.Locator($"label:text-is('{label}')") }).Locator("input").SetCheckedAsync(on);
		await config.GetByRole(AriaRole.Button, new() { Name = "Save Configuration" }).ClickAsync();
		// ToHaveTextAsync needs the whole text to match, not just part of it.
		await Expect(config.Locator(".alert-success")).ToHaveTextAsync("Configuration saved.");
	}

	[Fact]
	public async Task RegisterNumberAndDatabaseLocationAreSaved()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.GoViaMenuAsync(page, "Register Setup");
		var register = Till.Card(page, "This Register");
		// FillByLabelAsync also fires change, so the value is committed before Save is pressed.
		await Till.FillByLabelAsync(register, "Register number", "5");
		await register.GetByRole(AriaRole.Button, new() { Name = "Save register number" }).ClickAsync();
		await Expect(register.Locator(".alert.mt-3")).ToContainTextAsync("This is now register 5.");
		// The reload shows the number was stored and not just drawn; register still works
		// afterwards because a locator finds its element again each time it is used.
		await page.ReloadAsync();
		await Expect(register.Locator(".display-4")).ToHaveTextAsync("5");

		var database = Till.Card(page, "Database");
		// Saves the database card with its fields unchanged and expects the note that a restart is
		// needed.
		await database.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		await Expect(database.Locator(".alert-success")).ToHaveTextAsync("Saved.");
		await Expect(page.GetByText("Restart the app for the new database settings to take effect")).ToBeVisibleAsync();
		await database.GetByRole(AriaRole.Button, new() { Name = "Test connection" }).ClickAsync();
		await Expect(database.Locator(".alert-success")).ToContainTextAsync("ran a query successfully");
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task RegisterNumberOutsideOneTo254IsRefused()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.GoViaMenuAsync(page, "Register Setup");
		var register = Till.Card(page, "This Register");
		// 0 and 255 lie just outside the accepted range of 1 to 254, one on each side.
		foreach (var bad in new[] { "0", "255" })
		{
			await Till.FillByLabelAsync(register, "Register number", bad);
			await register.GetByRole(AriaRole.Button, new() { Name = "Save register number" }).ClickAsync();
			await Expect(register.Locator(".alert.mt-3")).ToHaveTextAsync("A register number must be between 1 and 254.");
		}
		// The same message twice proves little for 255 on its own: it must not have been kept.
		await page.ReloadAsync();
		// Waits for the card to be drawn after the reload; otherwise the zero count below would
		// also pass on a blank page.
		await Expect(register.GetByRole(AriaRole.Button, new() { Name = "Save register number" })).ToBeVisibleAsync();
		await Expect(register.Locator(".display-4", new() { HasTextString = "255" })).ToHaveCountAsync(0);
		Till.AssertNoErrors(till, errors);
	}
}
