/*
 * Turns on till mode, then closes the host window through the fixture. An Approval needed dialog
 * is expected while the host keeps running; a cashier PIN is refused there, and a manager PIN lets
 * the host quit.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Jobs 5 and 40: in till mode, closing the window waits for a manager's PIN.</summary>
public sealed class ExitGuardTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task CloseInTillModeNeedsManagerThenQuits()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.TurnOnTillModeAsync(page);

		till.CloseHostWindow();
		var modal = page.Locator(".modal-content").Filter(new() { HasText = "Approval needed" });
		await Expect(modal).ToBeVisibleAsync();
		// The host must still be running one second after the close request.
		Assert.False(await till.HostExitsWithinAsync(TimeSpan.FromSeconds(1)));
		var ok = modal.GetByRole(AriaRole.Button, new() { Name = "OK", Exact = true });
		await Till.KeyPinAsync(page, Till.CashierPin, modal);
		await ok.ClickAsync();
		await Expect(modal.Locator(".alert-danger")).ToHaveTextAsync("That PIN cannot approve this.");
		// Errors are checked here, before the manager's approval lets the host quit.
		Till.AssertNoErrors(till, errors);

		await Till.KeyPinAsync(page, Till.ManagerPin, modal);
		await ok.ClickAsync();
		await page.CloseAsync();
		// Once the manager approves and the page is closed, the host is given up to 40 seconds to
		// exit.
		Assert.True(await till.HostExitsWithinAsync(TimeSpan.FromSeconds(40)));
	}
}
