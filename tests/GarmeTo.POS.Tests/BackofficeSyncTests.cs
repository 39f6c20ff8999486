using System.Text.Json.Nodes;
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 39: Sync now pushes to the back office and pulls its catalog.</summary>
public sealed class SyncTests(BackofficeFixture till) : IClassFixture<BackofficeFixture>
{
	[Fact]
	public async Task SyncNowPushesAndPullsTheCatalog()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await till.EnrolAsync(page);
		await till.PublishCatalogAsync(c => c["menus"]!.AsArray().First(b => (string?)b!["CAPTION"] == "Soda")!["CAPTION"] = "Lemonade");
		await page.GetByRole(AriaRole.Button, new() { Name = "Sync now" }).ClickAsync();
		await Expect(page.Locator(".alert-info")).ToContainTextAsync("Push: synced: ");
		await Expect(page.Locator("dt:text-is('Catalog on this till') + dd")).ToHaveTextAsync("bo-1");
		var register = (await till.StateAsync())["tenants"]![0]!["registers"]![0]!;
		Assert.NotEmpty(register["held"]!["configEntries"]!.AsObject());

		await Till.GoViaMenuAsync(page, "POS Menu");
		await page.GetByRole(AriaRole.Button, new() { Name = "Drinks" }).ClickAsync();
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Lemonade" })).ToBeVisibleAsync();
		Till.AssertNoErrors(till, errors);
	}
}
