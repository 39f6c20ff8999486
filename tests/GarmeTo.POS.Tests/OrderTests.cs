/*
 * Exercises the order screen with the sample menu: ringing lines, building pizzas, editing and
 * voiding lines, saving, ending and voiding tickets, splitting and combining, parking, discounts
 * and cook-time quotes. Every test signs in, starts an order with Ring.StartAsync (with or without
 * a dining occasion), taps buttons by name through Ring.TapAsync, and reads lines, status and
 * totals through the Ring helpers. Totals are checked as subtotal, tax and total, and the expected
 * values follow from the item prices and the 8% tax. Each test ends by passing its error list to
 * Till.AssertNoErrors.
 */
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
		// Mains is a category tab, not an item, so the four taps give three lines: Garlic Bread
		// and two Burgers.
		await Ring.TapAsync(page, "Garlic Bread", "Mains", "Burger", "Burger");
		await Expect(Ring.Lines(page)).ToHaveCountAsync(3);
		await Expect(Ring.Lines(page).Nth(1)).ToContainTextAsync("Burger");
		// 4.50 plus 2 x 11.00 is 26.50, and 8% of that is 2.12, so the total is 28.62. The Pay
		// button must show the same total.
		await Ring.ExpectTotalsAsync(page, "$26.50", "$2.12", "$28.62");
		await Expect(Ring.Bar(page, "Pay")).ToContainTextAsync("$28.62");
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task BuildsAPizzaRebuildsItOnASizeChangeAndRefusesAToppingWithoutOne()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Ring.StartAsync(page, "Take Out");
		// The sample Pizza menu starts on its default Small / Classic.
		await Ring.TapAsync(page, "Pizza", "Pepperoni");
		// The first topping creates the pizza line itself, so the pizza is line one and Pepperoni
		// is line two.
		await Expect(Ring.Lines(page).First).ToContainTextAsync("Small Classic Pizza");
		// The size and crust change the existing pizza line in place instead of adding lines. Only
		// Olives adds a line, giving three.
		await Ring.TapAsync(page, "Large", "Thin", "Olives");
		await Expect(Ring.Lines(page)).ToHaveCountAsync(3);
		await Expect(Ring.Lines(page).First).ToContainTextAsync("Large Thin Pizza");
		// 14.00 crust + 1.50 a topping, 8% tax.
		await Ring.ExpectTotalsAsync(page, "$17.00", "$1.36", "$18.36");
		// Leaving the Pizza menu ends the pizza: back there, a topping starts a new one at the size and crust shown.
		await Ring.TapAsync(page, "Starters", "Garlic Bread", "Pizza", "Olives");
		// The lines so far are pizza, Pepperoni, Olives and Garlic Bread. The new pizza is the
		// fifth line, index 4, and its Olives is the sixth.
		await Expect(Ring.Lines(page).Nth(4)).ToContainTextAsync("Small Classic Pizza");
		await Ring.TapAsync(page, "Done");
		// Done finishes the pizza: a topping now has no size and crust to go on.
		await Ring.TapAsync(page, "Pepperoni");
		await Expect(Ring.Status(page)).ToContainTextAsync("Choose a size and a crust before adding toppings.");
		// The refused Pepperoni adds nothing, so the count stays at the six lines from before
		// Done.
		await Expect(Ring.Lines(page)).ToHaveCountAsync(6);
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

		// Lines are found by index through their icon buttons: the pen edits, the cross removes,
		// the ban icon voids and the comment icon adds a note.
		await lines.Nth(0).Locator("button:has(.fa-pen)").ClickAsync();
		// The first input in the edit dialog is the quantity here, so 2 doubles the Garlic Bread.
		await modal.Locator("input").First.FillAsync("2");
		await modal.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		await Expect(lines.Nth(0)).ToContainTextAsync("Qty: 2");

		// Removing Soup of the Day shifts Chicken Wings up to index 1. That is why the void below
		// also targets index 1.
		await lines.Nth(1).Locator("button:has(.fa-xmark)").ClickAsync();
		await Expect(lines).ToHaveCountAsync(2);

		// Voiding keeps the line on the ticket and marks it VOID, unlike removal. The count stays
		// at two.
		await lines.Nth(1).Locator("button:has(.fa-ban)").ClickAsync();
		await modal.GetByRole(AriaRole.Button, new() { Name = "Entered in error" }).ClickAsync();
		await modal.Locator("input").FillAsync("wrong table");
		await modal.GetByRole(AriaRole.Button, new() { Name = "Confirm Void" }).ClickAsync();
		await Expect(lines.Nth(1)).ToContainTextAsync("VOID");
		// 2 x 4.50 left; the voided wings count for nothing.
		await Ring.ExpectTotalsAsync(page, "$9.00", "$0.72", "$9.72");

		await lines.Nth(0).Locator("button:has(.fa-comment-dots)").ClickAsync();
		// Add stays disabled until a note is chosen, so an empty note cannot be added.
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
		// Exact matters because the line edit dialog also has a Save button.
		await page.GetByRole(AriaRole.Button, new() { Name = "Save", Exact = true }).ClickAsync();
		await Expect(Ring.Status(page)).ToContainTextAsync("Ticket saved.");
		// New leaves the saved ticket and returns to the dining occasion choice.
		await Ring.Bar(page, "New").ClickAsync();
		await Expect(page.GetByText("Select dining occasion")).ToBeVisibleAsync();

		await page.GetByRole(AriaRole.Button, new() { Name = "Dine In", Exact = true }).ClickAsync();
		await Ring.TapAsync(page, "Chicken Wings");
		// Removing the only line leaves an empty Dine In ticket, which End Table must refuse.
		await Ring.Lines(page).Locator("button:has(.fa-xmark)").ClickAsync();
		await Expect(Ring.Lines(page)).ToHaveCountAsync(0);
		await page.GetByRole(AriaRole.Button, new() { Name = "End Table", Exact = true }).ClickAsync();
		await Expect(Ring.Status(page)).ToContainTextAsync("You must have at least one item on this ticket.");
		await Ring.TapAsync(page, "Soup of the Day");
		await page.GetByRole(AriaRole.Button, new() { Name = "End Table", Exact = true }).ClickAsync();
		// The ticket number changes from run to run, so it is matched with \d+.
		await Expect(Ring.Status(page)).ToContainTextAsync(new System.Text.RegularExpressions.Regex("Ticket #\\d+ saved.*Ready for the next order"));
		// A successful End Table clears the screen for the next order.
		await Expect(Ring.Lines(page)).ToHaveCountAsync(0);
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task VoidsATicketWithAReason()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Garlic Bread");
		// Voiding a whole ticket needs a reason chosen in the dialog before Confirm Void.
		await page.GetByRole(AriaRole.Button, new() { Name = "Void Ticket", Exact = true }).ClickAsync();
		var modal = page.Locator(".modal-content");
		await modal.GetByRole(AriaRole.Button, new() { Name = "Customer changed mind" }).ClickAsync();
		await modal.GetByRole(AriaRole.Button, new() { Name = "Confirm Void" }).ClickAsync();
		await Expect(Ring.Status(page)).ToContainTextAsync("Ticket voided.");
		// After the void the screen goes back to the dining occasion choice.
		await Expect(page.GetByText("Select dining occasion")).ToBeVisibleAsync();
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task SplitsBySeatAndCombinesTwoTickets()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		var modal = page.Locator(".modal-content");
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Chicken Wings");
		await Expect(Ring.Lines(page)).ToHaveCountAsync(1);
		// Starting again leaves the wings ticket open and begins a second ticket on which seats
		// are split.
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Garlic Bread");
		// End Seat closes seat 1 after the Garlic Bread, so the Soup goes on seat 2.
		await page.GetByRole(AriaRole.Button, new() { Name = "End Seat", Exact = true }).ClickAsync();
		await Ring.TapAsync(page, "Soup of the Day");

		await Ring.Bar(page, "Split").ClickAsync();
		await modal.GetByRole(AriaRole.Button, new() { Name = "Split by Seat" }).ClickAsync();
		// Seat 1 pays as payer 2, seat 2 as payer 3, each with its own tax.
		await Expect(modal).ToContainTextAsync(new System.Text.RegularExpressions.Regex(@"Payer 2\s*\$4\.86"));
		await Expect(modal).ToContainTextAsync(new System.Text.RegularExpressions.Regex(@"Payer 3\s*\$5\.40"));
		await modal.GetByRole(AriaRole.Button, new() { Name = "Close" }).ClickAsync();

		// The wings ticket rung first is the newest open one before this.
		await Ring.Bar(page, "Combine").ClickAsync();
		// The wings ticket totals 8.50 plus 8%, which is 9.18, and that total picks its row. Last
		// takes the final row with that total, so the choice holds even if more than one row shows
		// it.
		var wings = modal.Locator(".border-bottom.d-flex").Filter(new() { HasText = "$9.18" }).Last;
		await wings.GetByRole(AriaRole.Button, new() { Name = "Merge" }).ClickAsync();
		await Expect(modal).ToContainTextAsync("merged.");
		// Last is used because more than one Close button matches in the open dialogs.
		await modal.GetByRole(AriaRole.Button, new() { Name = "Close" }).Last.ClickAsync();
		await Expect(Ring.Lines(page)).ToHaveCountAsync(3);
		// After the merge the lines are 4.50, 5.00 and 8.50, so 18.00 plus 1.44 tax gives 19.44.
		await Ring.ExpectTotalsAsync(page, "$18.00", "$1.44", "$19.44");
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task ParksAndRetrievesATicket()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Mains", "Pasta");
		// Parking takes the ticket off the screen and leaves no lines.
		await Ring.Bar(page, "Park").ClickAsync();
		await Expect(Ring.Status(page)).ToContainTextAsync("Ticket parked.");
		await Expect(Ring.Lines(page)).ToHaveCountAsync(0);
		await page.GetByRole(AriaRole.Button, new() { Name = "View", Exact = true }).ClickAsync();
		var modal = page.Locator(".modal-content");
		// Pasta at 12.00 plus 8% shows as 12.96 in the parked list.
		await Expect(modal).ToContainTextAsync("$12.96");
		// Last picks the final Retrieve button in the list of parked tickets.
		await modal.GetByRole(AriaRole.Button, new() { Name = "Retrieve" }).Last.ClickAsync();
		await Expect(Ring.Status(page)).ToContainTextAsync("retrieved.");
		await Expect(Ring.Lines(page)).ToContainTextAsync(["Pasta"]);
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task DiscountsTheTicketAndRefusesNoAmountTooMuchAndAnUnknownCoupon()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Ring.StartAsync(page);
		await Ring.TapAsync(page, "Mains", "Pasta");
		await Ring.Bar(page, "Disc").ClickAsync();
		var modal = page.Locator(".modal-content");
		var amount = modal.GetByPlaceholder("Discount amount");
		var add = modal.Locator("button:has(.fa-plus)");

		// A zero amount is refused as if no amount were entered.
		await amount.FillAsync("0");
		await add.ClickAsync();
		await Expect(modal).ToContainTextAsync("Enter a discount amount first.");
		await modal.GetByPlaceholder("Coupon code").FillAsync("55");
		await modal.GetByRole(AriaRole.Button, new() { Name = "Apply Coupon" }).ClickAsync();
		await Expect(modal).ToContainTextAsync("Coupon 55 not found.");

		// 50 is more than the 12.00 Pasta subtotal, so it is refused.
		await amount.FillAsync("50");
		await add.ClickAsync();
		await Expect(modal).ToContainTextAsync("The discount is more than what is left of the subtotal.");

		await amount.FillAsync("2");
		await add.ClickAsync();
		// The accepted discount appears as a negative line in the dialog.
		await Expect(modal).ToContainTextAsync(new System.Text.RegularExpressions.Regex(@"Discount\s*-\$2\.00"));
		await modal.GetByRole(AriaRole.Button, new() { Name = "Close" }).ClickAsync();
		// Tax on what is left after the discount: 8% of 10.00.
		await Ring.ExpectTotalsAsync(page, "$12.00", "$0.80", "$10.80");
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task QuotesACookTimeAndRefusesNoneAndTooHigh()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await page.GetByRole(AriaRole.Button, new() { Name = "Cook Time" }).ClickAsync();
		var modal = page.Locator(".modal-content");
		// Keys presses the dialog's keypad one character at a time. Exact text matching stops a
		// digit from matching keys whose labels contain it.
		async Task Keys(string keys) { foreach (var k in keys) await modal.Locator(".pos-key").GetByText(k.ToString(), new() { Exact = true }).ClickAsync(); }
		var set = modal.GetByRole(AriaRole.Button, new() { Name = "Set" });

		// Set with nothing keyed in must be refused.
		await set.ClickAsync();
		await Expect(modal).ToContainTextAsync("You must enter a quote time.");
		await Keys("160");
		await set.ClickAsync();
		await Expect(modal).ToContainTextAsync("A Cook Time of 160 is too high. Please re-enter.");
		// Clear empties the keyed 160 so that 25 is not appended to it.
		await modal.GetByRole(AriaRole.Button, new() { Name = "Clear" }).ClickAsync();
		await Keys("25");
		await set.ClickAsync();
		// Set asks for confirmation, and Yes applies the quote.
		await modal.GetByRole(AriaRole.Button, new() { Name = "Yes" }).ClickAsync();
		await Expect(Ring.Status(page)).ToContainTextAsync("Cook Time set to 25 minutes.");
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Cook Time" })).ToContainTextAsync("25");
		Till.AssertNoErrors(till, errors);
	}
}
