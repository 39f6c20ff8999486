/*
 * Checks first start and the Help page. The first test expects "/" on a Host with fresh data to
 * lead to /Welcome, loads the sample menu there, and then expects "/" to lead to /Login with the
 * PIN pad. The Help test searches topics and follows the open-source notices through to a
 * licence's full text. Both check the collected browser errors directly.
 */
using Microsoft.Playwright;
using Xunit;

namespace GarmeTo.POS.Tests;

/// <summary>Job 1 (start and entry gate) and job 44 (help and open-source notices).</summary>
public sealed class StartTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task EntryGateLeadsThroughWelcomeToLoginPinPad()
	{
		var errors = new List<string>();
		// OpenAsync, not Till.OpenLoginAsync, so the Welcome page is required here rather than
		// allowed.
		var page = await till.OpenAsync("/", errors);
		await Assertions.Expect(page).ToHaveURLAsync("/Welcome");
		await page.GetByText("Load the sample menu").ClickAsync();
		await Assertions.Expect(page).ToHaveURLAsync("/Login");
		await page.GotoAsync("/");
		await Assertions.Expect(page).ToHaveURLAsync("/Login");
		// The digit 5 matched exactly shows that the PIN pad is drawn.
		await Assertions.Expect(page.GetByRole(AriaRole.Button, new() { Name = "5", Exact = true })).ToBeVisibleAsync();
		Assert.Empty(errors);
		Assert.DoesNotContain(till.HostLog.Lines, l => l.Contains("fail:") || l.Contains("Unhandled exception"));
	}

	[Fact]
	public async Task HelpFindsTopicAndOpensNotice()
	{
		var errors = new List<string>();
		var page = await till.OpenAsync("/Help", errors);
		var search = page.GetByPlaceholder("Search help", new() { Exact = false });
		await Assertions.Expect(page.Locator(".card-title").Filter(new() { HasText = "Take an order" })).ToBeVisibleAsync();
		// Searching for "void" keeps the matching topic and hides the others, such as Take an
		// order.
		await search.FillAsync("void");
		await Assertions.Expect(page.Locator(".card-title").Filter(new() { HasText = "Void an item or a ticket" })).ToBeVisibleAsync();
		await Assertions.Expect(page.Locator(".card-title").Filter(new() { HasText = "Take an order" })).ToHaveCountAsync(0);

		await page.GetByText("Open-source notices").First.ClickAsync();
		await Assertions.Expect(page).ToHaveURLAsync("/Licenses");
		await page.GetByText("Full text").First.ClickAsync();
		// Only a details element that Full text has opened matches details[open], so this shows
		// the click expanded the text.
		await Assertions.Expect(page.Locator("details[open] pre").First).ToContainTextAsync("Permission is hereby granted");
		Assert.Empty(errors);
	}
}
