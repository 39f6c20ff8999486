/*
 * Checks the Cash Drawer figures after one cash sale of Garlic Bread for $4.86. A bank deposit
 * lowers Expected in drawer and voiding it restores the figure; a paid out lowers it and a paid in
 * raises it. A count with Deposit the rest then leaves only the change fund in the drawer. Figures
 * are read through CashTill.Figure and panels through CashTill.Panel, so every check here depends
 * on those helpers' selectors.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 23: the cash drawer on a day sold for cash.</summary>
public sealed class CashTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task DrawerTakesDepositsPaidInAndOutAndACount()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await CashTill.SellForCashAsync(page, "Garlic Bread");
		await Till.GoViaMenuAsync(page, "Cash Drawer");
		await Expect(CashTill.Figure(page, "+ Cash sales")).ToHaveTextAsync("$4.86");
		await Expect(CashTill.Figure(page, "Expected in drawer")).ToHaveTextAsync("$4.86");

		var deposits = CashTill.Panel(page, "Bank deposits");
		await deposits.Locator("input[type=number]").FillAsync("3");
		await deposits.Locator("input[type=text]").FillAsync("Bag 7");
		await deposits.GetByRole(AriaRole.Button, new() { Name = "Add" }).ClickAsync();
		await Expect(page.Locator(".alert-success")).ToHaveTextAsync("Deposit $3.00 recorded as #1.");
		// The $4.86 sale minus the $3.00 deposit gives the $1.86 expected.
		await Expect(CashTill.Figure(page, "Expected in drawer")).ToHaveTextAsync("$1.86");
		await deposits.GetByRole(AriaRole.Button, new() { Name = "Void" }).ClickAsync();
		await Expect(page.Locator(".alert-success")).ToHaveTextAsync("Deposit #1 voided.");
		// The voided deposit keeps its row but shows $0.00, and Expected in drawer goes back to
		// the full sale.
		await Expect(deposits.Locator("tbody tr")).ToContainTextAsync("$0.00");
		await Expect(CashTill.Figure(page, "Expected in drawer")).ToHaveTextAsync("$4.86");

		var paid = CashTill.Panel(page, "Paid out / paid in");
		var amount = paid.Locator("input[type=number]");
		var record = paid.GetByRole(AriaRole.Button, new() { Name = "Record" });
		await paid.GetByRole(AriaRole.Button, new() { Name = "Supplies" }).ClickAsync();
		// The amount is emptied and Tab moves focus off it; an empty amount must leave Record
		// disabled.
		await amount.FillAsync("");
		await amount.PressAsync("Tab");
		await Expect(record).ToBeDisabledAsync();
		await amount.FillAsync("1.50");
		await paid.Locator("input[type=text]").FillAsync("Napkins");
		await record.ClickAsync();
		await Expect(page.Locator(".alert-success")).ToHaveTextAsync("Paid out $1.50 recorded.");
		await paid.GetByRole(AriaRole.Button, new() { Name = "Change Drop" }).ClickAsync();
		// Change Drop is recorded as a paid in: $4.86 − $1.50 paid out + $0.64 paid in gives the
		// $4.00 checked below.
		await amount.FillAsync("0.64");
		await amount.PressAsync("Tab");
		await record.ClickAsync();
		await Expect(page.Locator(".alert-success")).ToHaveTextAsync("Paid in $0.64 recorded.");
		await Expect(CashTill.Figure(page, "Expected in drawer")).ToHaveTextAsync("$4.00");
		await Expect(paid).ToContainTextAsync("Supplies: Napkins");

		// Before the day's first saved count: the rest above the change fund is deposited, the count drops to the fund.
		var count = CashTill.Panel(page, "Count and close");
		// The first input is the count and the second is the fund kept. Counted $5 with $2 kept
		// means Deposit the rest deposits $5 − $2 = $3.00 and rewrites the count to the $2 fund.
		await count.Locator("input").Nth(0).FillAsync("5");
		await count.Locator("input").Nth(1).FillAsync("2");
		await count.GetByRole(AriaRole.Button, new() { Name = "Deposit the rest ($3.00)" }).ClickAsync();
		await Expect(count.Locator("input").Nth(0)).ToHaveValueAsync("2");
		await Expect(count.Locator("input").Nth(1)).ToHaveValueAsync("2");
		await count.GetByRole(AriaRole.Button, new() { Name = "Save count" }).ClickAsync();
		await Expect(page.Locator(".alert-success")).ToContainTextAsync("Count saved");
		await Expect(CashTill.Figure(page, "Counted")).ToHaveTextAsync("$2.00");
		// Expected $4.00 less the $3.00 deposit leaves $1.00, and the count is $2.00, so the
		// drawer is $1.00 over.
		await Expect(CashTill.Figure(page, "Over")).ToHaveTextAsync("$1.00");
		await Expect(CashTill.Figure(page, "Change fund kept")).ToHaveTextAsync("$2.00");
		Till.AssertNoErrors(till, errors);
	}
}
