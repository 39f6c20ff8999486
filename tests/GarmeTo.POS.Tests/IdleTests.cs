/*
 * Sets the idle limit on Register Setup, signs out and back in, and then leaves the page
 * untouched. It expects an idle warning and a return to Login.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Jobs 5 and 42: idle sign-out after the seconds set in Register Setup.</summary>
public sealed class IdleTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task IdleTillSignsOutAfterSetSeconds()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.GoViaMenuAsync(page, "Register Setup");
		var idle = Till.Card(page, "Idle sign-out");
		var saved = idle.Locator(".text-success");

		await Till.FillByLabelAsync(idle, "Seconds without a touch", "5000");
		await idle.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		// 5000 is above the allowed limit, so the saved message shows 3600 seconds instead.
		await Expect(saved).ToHaveTextAsync("Signs out after 3600 seconds without a touch.");

		await Till.FillByLabelAsync(idle, "Seconds without a touch", "12");
		await idle.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		await Expect(saved).ToHaveTextAsync("Signs out after 12 seconds without a touch.");

		// The new limit applies from the next sign-in; then nobody touches the till.
		await Till.LogoutAsync(page);
		await Till.SignInAsync(page, Till.ManagerPin);
		// With a 12-second limit, both the warning and the return to Login are each given up to 15
		// seconds.
		await Expect(page.Locator(".app-idle-warning")).ToContainTextAsync("Signing out in", new() { Timeout = 15_000 });
		await Expect(page).ToHaveURLAsync("/Login", new() { Timeout = 15_000 });
		Till.AssertNoErrors(till, errors);
	}
}
