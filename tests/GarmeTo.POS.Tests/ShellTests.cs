/*
 * Checks the header's Menu popup and Logout, what the popup hides from a cashier, and the manager
 * approval dialog that No Sale raises for a cashier. Each test signs in on a fresh page on the
 * class's Host, as manager unless CashierPin is passed, and ends with AssertNoErrors. The approval
 * test steps through the dialog's refusals in turn (no PIN, then a PIN that cannot approve) before
 * the manager's PIN closes it.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 5 (the shell: menu popup, logout) and the manager approval it and the order screen use.</summary>
public sealed class ShellTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task MenuPopupNavigatesAndLogoutSignsOut()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await page.GetByRole(AriaRole.Button, new() { Name = "Menu", Exact = true }).ClickAsync();
		// End of Day is shown to the manager here; the cashier test expects it hidden.
		await Expect(page.Locator(".app-nav-item").Filter(new() { HasText = "End of Day" })).ToBeVisibleAsync();
		await page.Locator(".app-nav-item").Filter(new() { HasText = "Help" }).ClickAsync();
		await Expect(page).ToHaveURLAsync("/Help");
		// Choosing an item both navigates and closes the popup.
		await Expect(page.Locator(".app-nav-popup")).ToHaveCountAsync(0);

		await Till.LogoutAsync(page);
		// After logout, "/" must send the browser to /Login, which shows the session has ended.
		await page.GotoAsync("/");
		await Expect(page).ToHaveURLAsync("/Login");
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task MenuPopupLeavesManagerPagesOffForCashier()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors, Till.CashierPin);
		await page.GetByRole(AriaRole.Button, new() { Name = "Menu", Exact = true }).ClickAsync();
		var items = page.Locator(".app-nav-item");
		// Settings being visible proves the popup has been drawn, so the zero counts below mean
		// hidden, not just late.
		await Expect(items.Filter(new() { HasText = "Settings" })).ToBeVisibleAsync();
		foreach (var managerOnly in new[] { "Cash Drawer", "End of Day", "Time Clock" })
			await Expect(items.Filter(new() { HasText = managerOnly })).ToHaveCountAsync(0);
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task NoSaleByCashierWaitsForManagerPin()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors, Till.CashierPin);
		await page.GetByRole(AriaRole.Button, new() { Name = "No Sale" }).ClickAsync();
		var modal = page.Locator(".modal-content").Filter(new() { HasText = "Approval needed" });
		await Expect(modal).ToContainTextAsync("No sale");
		var ok = modal.GetByRole(AriaRole.Button, new() { Name = "OK", Exact = true });

		// OK with no digits keyed is refused with "Enter a PIN."
		await ok.ClickAsync();
		await Expect(modal.Locator(".alert-danger")).ToHaveTextAsync("Enter a PIN.");
		// The keys are scoped to the modal so the digits go to the approval pad and not to a pad
		// behind it; the cashier's own PIN is refused.
		await Till.KeyPinAsync(page, Till.CashierPin, modal);
		await ok.ClickAsync();
		await Expect(modal.Locator(".alert-danger")).ToHaveTextAsync("That PIN cannot approve this.");

		await Till.KeyPinAsync(page, Till.ManagerPin, modal);
		await ok.ClickAsync();
		await Expect(modal).ToHaveCountAsync(0);
		// Either message passes: the test checks that approval leads on to the drawer step,
		// whatever the drawer does.
		await Expect(page.GetByText(new System.Text.RegularExpressions.Regex("Drawer opened — no sale|Could not open the drawer"))).ToBeVisibleAsync();
		Till.AssertNoErrors(till, errors);
	}
}
