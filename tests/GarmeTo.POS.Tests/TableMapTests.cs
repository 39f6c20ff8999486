/*
 * Works the table map as the manager: tapping a free table opens a new ticket on the order screen,
 * Move a ticket moves that ticket to another table, and Sections gives a table a server. Table
 * finds a table's button by its whole name (an anchored regex), so "1" does not match "10" or
 * "12". The steps build on each other: table 1 must hold a ticket before it can be moved.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 21: the table map: open a table, move a party, server sections.</summary>
public sealed class TableMapTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task OpensATableMovesThePartyAndGivesATableAServer()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		ILocator Table(string name) =>
			page.Locator(".table-button", new() { Has = page.Locator(".table-name", new() { HasTextRegex = new($"^{name}$") }) });

		await Till.GoViaMenuAsync(page, "Tables");
		await Table("1").ClickAsync();
		// The ticketId in the address shows that tapping the table opened a ticket for it.
		await Expect(page).ToHaveURLAsync(new System.Text.RegularExpressions.Regex(@"/PosMenu\?ticketId=\d+$"));
		await page.GetByRole(AriaRole.Button, new() { Name = "Garlic Bread" }).ClickAsync();
		// Adds an item so the ticket has a line before the test leaves the order screen.
		await Expect(page.Locator(".pos-ticket-line", new() { HasText = "Garlic Bread" })).ToBeVisibleAsync();

		await Till.GoViaMenuAsync(page, "Tables");
		await Expect(Table("1")).ToContainTextAsync("Tkt #");
		await page.GetByRole(AriaRole.Button, new() { Name = "Move a ticket" }).ClickAsync();
		await Table("2").ClickAsync();
		// Tapping a free table first in move mode only shows a hint, and the mode stays on, so the
		// next two taps choose the source table and then the target.
		await Expect(page.GetByText("That table is free. Tap the table whose ticket you want to move.")).ToBeVisibleAsync();
		await Table("1").ClickAsync();
		await Table("2").ClickAsync();
		await Expect(page.Locator(".alert-success")).ToContainTextAsync("is now on table 2.");
		// Table 1 is free again once its ticket has gone to table 2.
		await Expect(Table("1")).ToContainTextAsync("OPEN");
		await Expect(Table("2")).ToContainTextAsync("Tkt #");

		await page.GetByRole(AriaRole.Button, new() { Name = "Sections" }).ClickAsync();
		await Table("3").ClickAsync();
		await page.Locator(".modal-content").GetByRole(AriaRole.Button, new() { Name = "Demo Cashier" }).ClickAsync();
		// The server is shown by first name and initial.
		await Expect(Table("3")).ToContainTextAsync("Demo C.");
		Till.AssertNoErrors(till, errors);
	}
}
