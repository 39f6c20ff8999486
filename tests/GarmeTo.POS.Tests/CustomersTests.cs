/*
 * Two browser tests of the Customers page. The first signs in with the cashier PIN, fails an empty
 * save, adds a customer, searches by text and by phone digits, and edits the name after rejecting
 * a blank one. The second uses BackofficeFixture: it enrols the till and posts two web orders for
 * the same customer to the backoffice. It then waits until the fixture's state shows both orders
 * injected, and expects one customer row whose detail lists both orders.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 30: the customer file — add, search, view, edit.</summary>
public sealed class CustomersTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task AddSearchViewAndEditCustomer()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors, Till.CashierPin);
		await Till.GoViaMenuAsync(page, "Customers");
		await Expect(page.GetByText("No customers yet")).ToBeVisibleAsync();

		await page.GetByRole(AriaRole.Button, new() { Name = "New Customer" }).ClickAsync();
		var form = Till.Card(page, "New Customer");
		var save = page.GetByRole(AriaRole.Button, new() { Name = "Save" });
		// Saving before any field is filled must fail with Name is required.
		await save.ClickAsync();
		await Expect(page.Locator(".alert-danger")).ToHaveTextAsync("Name is required");
		await Till.FillByLabelAsync(form, "Name", "Ann Lee");
		await Till.FillByLabelAsync(form, "Phone", "(555) 010-2030");
		await Till.FillByLabelAsync(form, "Address", "12 High St");
		await Till.FillByLabelAsync(form, "City", "Springfield");
		await Till.FillByLabelAsync(form, "State", "IL");
		await Till.FillByLabelAsync(form, "Zip", "62701");
		await form.GetByText("Tax Exempt").ClickAsync();
		await save.ClickAsync();

		var detail = Till.Card(page, "Customer Detail");
		await Expect(detail).ToContainTextAsync("Ann Lee");
		// Address, city, state and zip are joined into one line on the detail card.
		await Expect(detail).ToContainTextAsync("12 High St, Springfield, IL 62701");
		await Expect(detail).ToContainTextAsync("Tax Exempt");
		await Expect(detail).ToContainTextAsync("$0.00");

		var search = page.GetByPlaceholder("Search by name or phone...");
		await search.PressSequentiallyAsync("zz");
		await Expect(page.GetByText("No results found")).ToBeVisibleAsync();
		await search.FillAsync("");
		// The phone is stored as "(555) 010-2030", and typing only the digits 5550102 is expected
		// to find exactly that one customer.
		await search.PressSequentiallyAsync("5550102");
		await Expect(page.Locator("tbody tr")).ToHaveCountAsync(1);
		await Expect(page.Locator("tbody tr")).ToContainTextAsync("Ann Lee");

		await detail.GetByRole(AriaRole.Button, new() { Name = "Edit" }).ClickAsync();
		var edit = Till.Card(page, "Edit Customer");
		// A name made only of a space must be refused like an empty one.
		await Till.FillByLabelAsync(edit, "Name", " ");
		await save.ClickAsync();
		await Expect(page.Locator(".alert-danger")).ToHaveTextAsync("Name is required");
		await Till.FillByLabelAsync(edit, "Name", "Ann Lee-Smith");
		await save.ClickAsync();
		await Expect(detail).ToContainTextAsync("Ann Lee-Smith");
		await Expect(page.Locator("tbody tr")).ToContainTextAsync("Ann Lee-Smith");
		Till.AssertNoErrors(till, errors);
	}
}

/// <summary>Job 30: a customer put on tickets by online orders, with the order history on the Customers page.</summary>
public sealed class CustomerOrdersTests(BackofficeFixture till) : IClassFixture<BackofficeFixture>
{
	[Fact]
	public async Task OnlineOrdersPutOneCustomerOnTheirTicketsWithHistory()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await till.EnrolAsync(page);
		// Both orders carry the same name and phone, and the test expects them to end up on a
		// single customer row.
		foreach (var (id, plu) in new[] { ("web-1", "mi:201"), ("web-2", "mi:301") })
			await till.PostAsync("/backoffice/orders", new
			{
				order_id = id, channel = "web", occasion = 20,
				customer = new { name = "Online Olive", phone = "555-0100" },
				lines = new[] { new { plu, quantity = 1 } },
			});
		// The background sync after enrolment may take them before Sync now does.
		await page.GetByRole(AriaRole.Button, new() { Name = "Sync now" }).ClickAsync();
		// Waits until every order in the fixture's state has status "injected", so the Customers
		// page is read only after both orders have reached the till.
		await till.StateWhenAsync(s => s["orders"]!.AsArray().All(o => (string?)o!["status"] == "injected"));

		await Till.GoViaMenuAsync(page, "Customers");
		var row = page.Locator("tbody tr");
		await Expect(row).ToHaveCountAsync(1);
		await Expect(row).ToContainTextAsync("Online Olive");
		// Clicking the row opens its Customer Detail card, whose Recent Orders entries are the
		// .border-bottom blocks counted below.
		await row.ClickAsync();
		var detail = Till.Card(page, "Customer Detail");
		await Expect(detail).ToContainTextAsync("Recent Orders");
		var orders = detail.Locator(".border-bottom");
		await Expect(orders).ToHaveCountAsync(2);
		await Expect(orders.Nth(0)).ToContainTextAsync("$2.16");   // Soda with 8% tax, the newer order first
		await Expect(orders.Nth(1)).ToContainTextAsync("$11.88");  // Burger
		Till.AssertNoErrors(till, errors);
	}
}
