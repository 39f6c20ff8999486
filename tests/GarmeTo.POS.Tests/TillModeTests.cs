using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 40: till mode, and Exit. Exit ends this class's Host, so nothing else runs on it.</summary>
public sealed class TillModeTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task TillModeSticksAndExitStopsTill()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.GoViaMenuAsync(page, "Register Setup");
		var tillMode = Till.Card(page, "Till mode");
		await tillMode.GetByLabel("Till mode on this machine").CheckAsync();
		await tillMode.GetByRole(AriaRole.Button, new() { Name = "Apply" }).ClickAsync();
		await Expect(tillMode).ToContainTextAsync("Till mode on: full screen, guarded close.");
		await page.ReloadAsync();
		await Expect(tillMode.GetByLabel("Till mode on this machine")).ToBeCheckedAsync();

		var exit = tillMode.GetByRole(AriaRole.Button, new() { Name = "Exit to Windows" });
		await exit.ClickAsync();
		Assert.False(await till.HostExitsWithinAsync(TimeSpan.FromSeconds(1)));
		Till.AssertNoErrors(till, errors); // the page loses its Host from here on
		await tillMode.GetByRole(AriaRole.Button, new() { Name = "Really exit?" }).ClickAsync();
		// The window goes with the app; the Host may still take up to its 30 s shutdown timeout.
		await page.CloseAsync();
		Assert.True(await till.HostExitsWithinAsync(TimeSpan.FromSeconds(40)));
	}
}
