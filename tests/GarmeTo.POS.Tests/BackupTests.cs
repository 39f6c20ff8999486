/*
 * Drives the Settings page in a browser through a backup and restore round trip. It creates a
 * backup under a passphrase, then changes the manager's PIN, then restores the backup and signs in
 * with the old manager PIN. The errors list handed to OpenSignedInAsync is checked at the end by
 * Till.AssertNoErrors. Each step waits on a visible alert or state before the next one starts, so
 * the steps must stay in this order.
 */
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 36: back up the till, and restore the backup over later changes.</summary>
public sealed class BackupTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task RestoredBackupBringsBackEarlierPin()
	{
		var errors = new List<string>();
		var page = await till.OpenSignedInAsync(errors);
		await Till.GoViaMenuAsync(page, "Settings");

		var export = Till.Card(page, "Back up to another device");
		var create = export.GetByRole(AriaRole.Button, new() { Name = "Create backup" });
		// The pair "seven77" matches, yet Create backup stays disabled, so matching fields alone
		// do not allow a backup.
		await export.Locator("input[type=password]").Nth(0).FillAsync("seven77");
		await export.Locator("input[type=password]").Nth(1).FillAsync("seven77");
		await Expect(create).ToBeDisabledAsync();
		await export.Locator("input[type=password]").Nth(0).FillAsync("blue tram at noon");
		await export.Locator("input[type=password]").Nth(1).FillAsync("blue tram at noon");
		await create.ClickAsync();
		await Expect(export.Locator(".alert-success")).ToContainTextAsync("Backup created.");

		// A change made after the backup: the manager's PIN.
		var mine = Till.Card(page, "Change My PIN");
		await Till.FillByLabelAsync(mine, "Current PIN", Till.ManagerPin);
		await Till.FillByLabelAsync(mine, "New PIN", "8642");
		await Till.FillByLabelAsync(mine, "Confirm New PIN", "8642");
		await mine.GetByRole(AriaRole.Button, new() { Name = "Save" }).ClickAsync();
		await Expect(mine.Locator(".alert")).ToHaveTextAsync("PIN changed successfully.");

		var restore = Till.Card(page, "Restore from a backup");
		// A button named ".csbackup" appearing is the sign, for this test, that a backup file has
		// been picked.
		await restore.GetByRole(AriaRole.Button, new() { Name = "Choose the backup file…" }).ClickAsync();
		await Expect(restore.GetByRole(AriaRole.Button, new() { Name = ".csbackup" })).ToBeVisibleAsync();
		var passphrase = restore.Locator("input[type=password]");
		// A wrong passphrase must fail with the danger alert and leave the card in place, so the
		// same field can be refilled and retried below.
		await passphrase.FillAsync("red tram at noon");
		await restore.GetByRole(AriaRole.Button, new() { Name = "Restore", Exact = true }).ClickAsync();
		await restore.GetByRole(AriaRole.Button, new() { Name = "Yes, restore it" }).ClickAsync();
		await Expect(restore.Locator(".alert-danger")).ToHaveTextAsync("That passphrase does not open this file, or it is not a GarmeTo POS backup.");

		await passphrase.FillAsync("blue tram at noon");
		await restore.GetByRole(AriaRole.Button, new() { Name = "Restore", Exact = true }).ClickAsync();
		await restore.GetByRole(AriaRole.Button, new() { Name = "Yes, restore it" }).ClickAsync();
		// A successful restore sends the till to /Login. Signing in with Till.ManagerPin rather
		// than 8642 then proves the later PIN change was undone.
		await Expect(page).ToHaveURLAsync("/Login");
		await Till.SignInAsync(page, Till.ManagerPin);
		Till.AssertNoErrors(till, errors);
	}
}
