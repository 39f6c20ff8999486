/*
 * Drives the login page in a browser through Playwright, using the till that TillFixture provides.
 * xUnit gives both tests of the class one shared fixture instance. Each test opens the page with a
 * new error list, steps through the PIN pad or the self-checkout path, and ends by passing that
 * list to Till.AssertNoErrors. The PIN test meets two refusals before a good sign-in. The
 * self-checkout test checks what a customer cannot reach and then goes back to staff login.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 4: signing in by PIN, and self-checkout.</summary>
public sealed class LoginTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task PinPadRefusesEmptyAndWrongPinThenSignsIn()
	{
		var errors = new List<string>();
		var page = await till.OpenLoginAsync(errors);
		var signIn = page.Locator("button:has(.fa-right-to-bracket)");
		var refusal = page.Locator(".alert-danger");

		// Pressing sign-in with nothing typed must show the empty-PIN message, not the wrong-PIN
		// refusal.
		await signIn.ClickAsync();
		await Expect(refusal).ToHaveTextAsync("Please enter your PIN");

		// LoginAsync is used where a refusal is expected. The URL still ending in /Login shows the
		// refused PIN left the page where it was.
		await Till.LoginAsync(page, "9999");
		await Expect(refusal).ToBeVisibleAsync();
		Assert.EndsWith("/Login", page.Url);

		// SignInAsync is used for the PIN that must succeed, and the signed-in name and role
		// appear after it.
		await Till.SignInAsync(page, Till.ManagerPin);
		await Expect(page.GetByText("Demo Manager (Manager)")).ToBeVisibleAsync();
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task SelfCheckoutOpensOrderScreenUntilStaffSignsIn()
	{
		var errors = new List<string>();
		var page = await till.OpenLoginAsync(errors);
		await page.GetByRole(AriaRole.Button, new() { Name = "Self Checkout" }).ClickAsync();
		await Expect(page).ToHaveURLAsync("/PosMenu");
		await Expect(page.Locator(".badge", new() { HasText = "Self Checkout" })).ToBeVisibleAsync();
		// A customer gets neither the drawer nor the staff menu.
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "No Sale" })).ToHaveCountAsync(0);
		// Exact limits the check to a button named just Menu, so other buttons whose names contain
		// that word are not counted.
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Menu", Exact = true })).ToHaveCountAsync(0);
		// Nor cash, unless Settings allows it.
		await Ring.StartAsync(page, "Take Out");
		await Ring.TapAsync(page, "Drinks", "Coffee");
		await Ring.Bar(page, "Pay").ClickAsync();
		var tender = page.Locator(".modal-content");
		await Expect(tender.GetByRole(AriaRole.Button, new() { Name = "Credit Card" })).ToBeVisibleAsync();
		await Expect(tender.GetByRole(AriaRole.Button, new() { Name = "Cash", Exact = true })).ToHaveCountAsync(0);
		await tender.GetByRole(AriaRole.Button, new() { Name = "Cancel" }).ClickAsync();

		// Employee Login is the way back from the customer's order screen to the staff login page.
		await page.GetByRole(AriaRole.Button, new() { Name = "Employee Login" }).ClickAsync();
		await Expect(page).ToHaveURLAsync("/Login");
		Till.AssertNoErrors(till, errors);
	}
}
