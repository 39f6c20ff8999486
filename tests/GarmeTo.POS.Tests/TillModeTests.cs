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
		var tillMode = await Till.TurnOnTillModeAsync(page);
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
