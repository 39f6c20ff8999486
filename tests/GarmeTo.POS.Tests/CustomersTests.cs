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
		await Expect(detail).ToContainTextAsync("12 High St, Springfield, IL 62701");
		await Expect(detail).ToContainTextAsync("Tax Exempt");
		await Expect(detail).ToContainTextAsync("$0.00");

		var search = page.GetByPlaceholder("Search by name or phone...");
		await search.PressSequentiallyAsync("zz");
		await Expect(page.GetByText("No results found")).ToBeVisibleAsync();
		await search.FillAsync("");
		await search.PressSequentiallyAsync("5550102");
		await Expect(page.Locator("tbody tr")).ToHaveCountAsync(1);
		await Expect(page.Locator("tbody tr")).ToContainTextAsync("Ann Lee");

		await detail.GetByRole(AriaRole.Button, new() { Name = "Edit" }).ClickAsync();
		var edit = Till.Card(page, "Edit Customer");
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
