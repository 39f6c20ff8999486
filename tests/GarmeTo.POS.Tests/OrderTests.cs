using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Jobs 6-14 and 18 on the order screen, on the sample menu (tax 8%).</summary>
public sealed class OrderTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task RingsUpAnOrderWithLinesAndTotals()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Garlic Bread", "Mains", "Burger", "Burger");
		await Expect(Ring.Lines(page)).ToHaveCountAsync(3);
		await Expect(Ring.Lines(page).Nth(1)).ToContainTextAsync("Burger");
		await Ring.ExpectTotalsAsync(page, "$26.50", "$2.12", "$28.62");
		await Expect(Ring.Bar(page, "Pay")).ToContainTextAsync("$28.62");
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task BuildsAPizzaAndRebuildsItOnASizeChange()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Ring.StartAsync(page, "Take Out");
		// The sample Pizza menu starts on its default Small / Classic.
		await Ring.TapAsync(page, "Pizza", "Pepperoni");
		await Expect(Ring.Lines(page).First).ToContainTextAsync("Small Classic Pizza");
		await Ring.TapAsync(page, "Large", "Thin", "Olives");
		await Expect(Ring.Lines(page)).ToHaveCountAsync(3);
		await Expect(Ring.Lines(page).First).ToContainTextAsync("Large Thin Pizza");
		// 14.00 crust + 1.50 a topping, 8% tax.
		await Ring.ExpectTotalsAsync(page, "$17.00", "$1.36", "$18.36");
		await Ring.TapAsync(page, "Done");
		await Expect(Ring.Lines(page)).ToHaveCountAsync(3);
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task EditsRemovesAndVoidsLinesAndAddsACookingNote()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Garlic Bread", "Soup of the Day", "Chicken Wings");
		var lines = Ring.Lines(page);
		var modal = page.Locator(".modal-content");

		await lines.Nth(0).Locator("button:has(.fa-pen)").ClickAsync();
		await modal.Locator("input").First.FillAsync("2");
		await modal.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		await Expect(lines.Nth(0)).ToContainTextAsync("Qty: 2");

		await lines.Nth(1).Locator("button:has(.fa-xmark)").ClickAsync();
		await Expect(lines).ToHaveCountAsync(2);

		await lines.Nth(1).Locator("button:has(.fa-ban)").ClickAsync();
		await modal.GetByRole(AriaRole.Button, new() { Name = "Entered in error" }).ClickAsync();
		await modal.Locator("input").FillAsync("wrong table");
		await modal.GetByRole(AriaRole.Button, new() { Name = "Confirm Void" }).ClickAsync();
		await Expect(lines.Nth(1)).ToContainTextAsync("VOID");
		// 2 x 4.50 left; the voided wings count for nothing.
		await Ring.ExpectTotalsAsync(page, "$9.00", "$0.72", "$9.72");

		await lines.Nth(0).Locator("button:has(.fa-comment-dots)").ClickAsync();
		await Expect(modal.GetByRole(AriaRole.Button, new() { Name = "Add" })).ToBeDisabledAsync();
		await modal.GetByRole(AriaRole.Button, new() { Name = "No onions" }).ClickAsync();
		await modal.GetByRole(AriaRole.Button, new() { Name = "Add" }).ClickAsync();
		await Expect(lines.Nth(0)).ToContainTextAsync("No onions");
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task SavesStartsNewAndEndsTable()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Garlic Bread");
		await page.GetByRole(AriaRole.Button, new() { Name = "Save", Exact = true }).ClickAsync();
		await Expect(Ring.Status(page)).ToContainTextAsync("Ticket saved.");
		await Ring.Bar(page, "New").ClickAsync();
		await Expect(page.GetByText("Select dining occasion")).ToBeVisibleAsync();

		await page.GetByRole(AriaRole.Button, new() { Name = "Dine In", Exact = true }).ClickAsync();
		await Ring.TapAsync(page, "Chicken Wings");
		await Ring.Lines(page).Locator("button:has(.fa-xmark)").ClickAsync();
		await Expect(Ring.Lines(page)).ToHaveCountAsync(0);
		await page.GetByRole(AriaRole.Button, new() { Name = "End Table", Exact = true }).ClickAsync();
		await Expect(Ring.Status(page)).ToContainTextAsync("You must have at least one item on this ticket.");
		await Ring.TapAsync(page, "Soup of the Day");
		await page.GetByRole(AriaRole.Button, new() { Name = "End Table", Exact = true }).ClickAsync();
		await Expect(Ring.Status(page)).ToContainTextAsync(new System.Text.RegularExpressions.Regex("Ticket #\\d+ saved.*Ready for the next order"));
		await Expect(Ring.Lines(page)).ToHaveCountAsync(0);
		Till.AssertNoErrors(till, errors);
	}
}
