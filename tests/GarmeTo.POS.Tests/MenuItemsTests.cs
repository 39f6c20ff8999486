/*
 * Assigns a barcode to a menu item on the Menu Items page, then scans that code on the order
 * screen to ring the item up. The till is not enrolled with the back office, so the assignment is
 * checked as waiting in the outbox. The totals after the scan prove that the right item was added.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 29 (Menu Items: search, a barcode assigned lands in the outbox) and job 8 (ring it by barcode).</summary>
public sealed class MenuItemsTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task BarcodeAssignedOnTillIsQueuedAndRingsUpWhenScanned()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.GoViaMenuAsync(page, "Menu Items");
		await Expect(page).ToHaveURLAsync("/MenuItems");
		var search = page.GetByPlaceholder("Search items");
		// The last letter goes in as a key press, so the filter must react to typing and not only
		// to the value Fill sets. Only the Coffee row may remain.
		await search.FillAsync("coff");
		await search.PressAsync("e");
		await Expect(page.Locator("tbody tr")).ToHaveCountAsync(1);

		await page.GetByPlaceholder("Barcode to assign").FillAsync("4006381333931");
		await page.GetByRole(AriaRole.Button, new() { Name = "Use" }).ClickAsync();
		var coffee = page.Locator("tbody tr").Filter(new() { HasText = "Coffee" });
		// The Assign button is taken from the Coffee row, so the barcode staged by Use goes onto
		// that item.
		await coffee.GetByRole(AriaRole.Button, new() { Name = "Assign" }).ClickAsync();
		await Expect(coffee).ToContainTextAsync("4006381333931");
		// Not enrolled with the back office: the change waits in the outbox.
		await Expect(page.GetByText("1 barcode waiting for Back Office")).ToBeVisibleAsync();

		await Till.GoViaMenuAsync(page, "POS Menu");
		await Expect(page).ToHaveURLAsync("/PosMenu");
		// An unknown code is scanned until its refusal message shows, so scans are known to be
		// handled before the assigned code is scanned.
		await Ring.ScanUntilAsync(page, "999999", page.GetByText("Barcode 999999 is not on the menu."));
		await Ring.ScanAsync(page, "4006381333931");
		await Expect(Ring.Lines(page)).ToHaveCountAsync(1);
		await Expect(Ring.Lines(page)).ToContainTextAsync("Coffee");
		// Coffee at 2.50 plus 8% tax of 0.20 gives 2.70.
		await Ring.ExpectTotalsAsync(page, "$2.50", "$0.20", "$2.70");
		Till.AssertNoErrors(till, errors);
	}
}
