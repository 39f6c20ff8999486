/*
 * Browser tests of the kitchen flow. Ring adds an item and waits for its ticket line, and
 * TicketNumber reads the current ticket's number so its card can be found on the KMS page by
 * "#number". One test turns on courses and holds course 2 until it is fired. Another sends two
 * tickets, then bumps and recalls on the kitchen screen. The third adds a station on Kitchen Setup
 * and assigns it a class.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Jobs 10 (send to the kitchen, hold and fire courses), 31 (the kitchen screen) and 32 (kitchen setup).</summary>
public sealed class KitchenTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task SendHoldsTheLaterCourseUntilItIsFired()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.GoViaMenuAsync(page, "Settings");
		// Courses must be switched on and saved before the POS Menu shows the course picker used
		// below.
		await page.Locator(".form-check", new() { HasText = "Courses (later courses" }).Locator("input").CheckAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Save Configuration" }).ClickAsync();
		await Till.GoViaMenuAsync(page, "POS Menu");

		await Ring(page, "Soup of the Day");
		var course = page.Locator("span[title='The course the next dish goes on']");
		// Only Chicken Wings goes on course 2, so Send sends the other two items and holds one.
		await course.GetByRole(AriaRole.Button, new() { Name = "1", Exact = true }).ClickAsync();
		await Ring(page, "Garlic Bread");
		await course.GetByRole(AriaRole.Button, new() { Name = "2", Exact = true }).ClickAsync();
		await Ring(page, "Chicken Wings");

		await page.GetByRole(AriaRole.Button, new() { Name = "Send" }).ClickAsync();
		await Expect(page.Locator(".alert-success")).ToHaveTextAsync("2 items sent to the kitchen. Course 2 is held (1).");
		await Expect(page.Locator(".pos-ticket-line", new() { HasText = "Chicken Wings" })).ToContainTextAsync("HELD");

		await page.GetByRole(AriaRole.Button, new() { Name = "Fire 2 (1)" }).ClickAsync();
		await Expect(page.Locator(".alert-success")).ToHaveTextAsync("Course 2: 1 item sent to the kitchen.");
		// Once course 2 is fired, nothing is held and its Fire button is gone.
		await Expect(page.GetByRole(AriaRole.Button, new() { Name = "Fire 2 (1)" })).ToHaveCountAsync(0);
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task KitchenScreenShowsSentOrdersBumpsAndRecalls()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Ring(page, "Garlic Bread");
		await page.GetByRole(AriaRole.Button, new() { Name = "Send" }).ClickAsync();
		await Expect(page.Locator(".alert-success")).ToContainTextAsync("sent to the kitchen");
		var first = await TicketNumber(page);
		await page.GetByRole(AriaRole.Button, new() { Name = "New" }).ClickAsync();
		await Ring(page, "Chicken Wings");
		await page.GetByRole(AriaRole.Button, new() { Name = "Send" }).ClickAsync();
		await Expect(page.Locator(".alert-success")).ToContainTextAsync("sent to the kitchen");
		var second = await TicketNumber(page);

		await Till.GoViaMenuAsync(page, "KMS");
		// The \b keeps "#1" from matching the card for "#12".
		var firstCard = page.Locator(".kms-card", new() { HasTextRegex = new($"#{first}\\b") });
		var secondCard = page.Locator(".kms-card", new() { HasTextRegex = new($"#{second}\\b") });
		await Expect(firstCard).ToContainTextAsync("Garlic Bread");
		await Expect(secondCard).ToContainTextAsync("Chicken Wings");

		await firstCard.GetByRole(AriaRole.Button, new() { Name = "Bump All" }).ClickAsync();
		await Expect(firstCard).ToHaveCountAsync(0);
		// Recall on a card that was never bumped brings back the order bumped last.
		await secondCard.GetByTitle("Recall").ClickAsync();
		await Expect(firstCard).ToContainTextAsync("Garlic Bread");
		Till.AssertNoErrors(till, errors);
	}

	[Fact]
	public async Task KitchenSetupAddsStationsAndAssignsClasses()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		// Kitchen Setup is on the menu only with several registers: open it by address, inside the app.
		await page.EvaluateAsync("Blazor.navigateTo('/KmsSetup')");
		var name = page.GetByPlaceholder("Grill");
		var add = page.GetByRole(AriaRole.Button, new() { Name = "Add", Exact = true });

		// A name of only spaces leaves Add disabled. The change event is dispatched so the page
		// takes in each value typed.
		await name.FillAsync("   ");
		await name.DispatchEventAsync("change");
		await Expect(add).ToBeDisabledAsync();

		await name.FillAsync("Grill");
		await name.DispatchEventAsync("change");
		await add.ClickAsync();
		await Expect(page.Locator(".alert-success")).ToHaveTextAsync("Added Grill. It shows everything until you assign classes.");
		var row = page.Locator("tr", new() { HasText = "Grill" });
		await Expect(row).ToContainTextAsync("Everything");

		// Checking the first class turns the station from Everything to 1 class. Unchecking the
		// row's own checkbox switches the station off.
		await page.Locator("#cls-0").CheckAsync();
		await Expect(row).ToContainTextAsync("1 class");
		await row.Locator("input[type=checkbox]").UncheckAsync();
		await Expect(page.Locator(".alert-info")).ToContainTextAsync("Grill is off.");
		Till.AssertNoErrors(till, errors);
	}

	private static async Task Ring(IPage page, string item)
	{
		await page.GetByRole(AriaRole.Button, new() { Name = item }).ClickAsync();
		// Last picks the newest line when the item already appears on the ticket.
		await Expect(page.Locator(".pos-ticket-line", new() { HasText = item }).Last).ToBeVisibleAsync();
	}

	private static async Task<string> TicketNumber(IPage page) =>
		(await page.GetByText(new System.Text.RegularExpressions.Regex(@"^Ticket #\d+$")).InnerTextAsync()).Split('#')[1];
}
