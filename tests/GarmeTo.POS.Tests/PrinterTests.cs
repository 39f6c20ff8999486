/*
 * Starts a printer process from the build output of stubs/Printer, which writes each job it
 * receives into a temporary folder. The test then adds it on the Printer Setup page as a network
 * printer, sends a test slip, a kitchen ticket and a receipt to it, and reads each job file in
 * turn. It also checks turning the printer off and deleting it, which is refused while a purpose
 * still uses it. The finally block kills the process and deletes the folder whatever the outcome.
 */
using System.Diagnostics;
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>Job 43: printer setup on the stand-in network printer (stubs/Printer), and what then prints there.</summary>
public sealed class PrinterTests(TillFixture till) : IClassFixture<TillFixture>
{
	[Fact]
	public async Task NetworkPrinterTestsPrintsTicketsTurnsOffAndIsDeleted()
	{
		// Jobs land here as numbered files that Job reads.
		var jobs = Directory.CreateTempSubdirectory("garmeto-printer-").FullName;
		// A free port is taken so the printer process can listen without a clash.
		var port = TillFixture.FreePort();
		var dll = Path.Combine(TillFixture.Root, "stubs", "Printer", "bin",
			TillFixture.BuildConfig, "net10.0", "GarmeTo.POS.Printer.dll");
		// Redirecting standard output lets the test read the process's first line before using it.
		using var printer = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} \"{jobs}\"") { RedirectStandardOutput = true })!;
		try
		{
			// The ready line is awaited so the till does not print before the process listens.
			Assert.StartsWith("Printer listening", await printer.StandardOutput.ReadLineAsync());
			var errors = new List<string>();
			var page = await till.OpenSignedInAsync(errors);
			await Till.GoViaMenuAsync(page, "Printer Setup");

			await page.GetByRole(AriaRole.Button, new() { Name = "Add a printer" }).ClickAsync();
			await Fill(page.GetByPlaceholder("192.168.1.50"), $"127.0.0.1:{port}");
			await Fill(page.GetByPlaceholder("Or type a name"), "Counter");
			await page.GetByRole(AriaRole.Button, new() { Name = "Add printer" }).ClickAsync();
			await Expect(page.Locator(".alert-success")).ToContainTextAsync("Added Counter.");

			await page.GetByRole(AriaRole.Button, new() { Name = "Test" }).ClickAsync();
			await Expect(page.Locator(".alert-success")).ToHaveTextAsync("Counter printed a test slip.");
			// The test slip is the first job, so it is job-0001.txt.
			Assert.Contains("TEST PRINT", await Job(jobs, 1));

			// Both receipts and kitchen tickets are pointed at Counter, so the next two jobs both
			// reach this printer.
			foreach (var purpose in new[] { "Receipts", "Kitchen tickets" })
			{
				await page.Locator(".ps-row", new() { HasText = purpose }).GetByRole(AriaRole.Button, new() { Name = "Change" }).ClickAsync();
				// Last picks the final button named Counter, so it does not depend on the other
				// buttons that share that name.
				await page.GetByRole(AriaRole.Button, new() { Name = "Counter" }).Last.ClickAsync();
				await Expect(page.Locator(".alert-success")).ToHaveTextAsync($"{purpose} now prints to Counter.");
			}

			await Till.GoViaMenuAsync(page, "POS Menu");
			await page.GetByRole(AriaRole.Button, new() { Name = "Chicken Wings" }).ClickAsync();
			await page.GetByRole(AriaRole.Button, new() { Name = "Send" }).ClickAsync();
			await Expect(page.Locator(".alert-success")).ToHaveTextAsync("1 item sent to the kitchen.");
			// Send gives job 2, the kitchen ticket with the quantity before the item name.
			Assert.Contains("1 Chicken Wings", await Job(jobs, 2));
			await page.GetByRole(AriaRole.Button, new() { Name = "Print" }).ClickAsync();
			await page.Locator(".modal-content").GetByRole(AriaRole.Button, new() { Name = "Print" }).ClickAsync();
			// Printing the ticket gives job 3, the receipt, where the item and its 8.50 price are
			// separated by spaces.
			Assert.Matches(@"Chicken Wings +8\.50", await Job(jobs, 3));

			await Till.GoViaMenuAsync(page, "Printer Setup");
			await page.GetByRole(AriaRole.Button, new() { Name = "Turn off" }).ClickAsync();
			// After Turn off, the Receipts row must show No printer.
			await Expect(page.Locator(".ps-row", new() { HasText = "Receipts" })).ToContainTextAsync("No printer");

			await page.GetByRole(AriaRole.Button, new() { Name = "Edit" }).ClickAsync();
			await page.GetByRole(AriaRole.Button, new() { Name = "Delete printer" }).ClickAsync();
			await page.GetByRole(AriaRole.Button, new() { Name = "Delete", Exact = true }).ClickAsync();
			// The delete is refused while a purpose still uses the printer, and both purposes are
			// named.
			await Expect(page.Locator(".alert-danger")).ToContainTextAsync("Still in use for Receipts, Kitchen tickets");
			// Both purposes are cleared to No printer so the second delete can succeed.
			foreach (var purpose in new[] { "Receipts", "Kitchen tickets" })
			{
				await page.Locator(".ps-row", new() { HasText = purpose }).GetByRole(AriaRole.Button, new() { Name = "Change" }).ClickAsync();
				await page.GetByRole(AriaRole.Button, new() { Name = "No printer" }).Last.ClickAsync();
			}
			await page.GetByRole(AriaRole.Button, new() { Name = "Edit" }).ClickAsync();
			await page.GetByRole(AriaRole.Button, new() { Name = "Delete printer" }).ClickAsync();
			await page.GetByRole(AriaRole.Button, new() { Name = "Delete", Exact = true }).ClickAsync();
			await Expect(page.Locator(".alert-success")).ToHaveTextAsync("Deleted Counter.");
			Till.AssertNoErrors(till, errors);
		}
		finally
		{
			printer.Kill();
			Directory.Delete(jobs, true);
		}
	}

	/// <summary>
	/// Fills the field and then raises change, so the page's change handler also runs.
	/// </summary>
	private static async Task Fill(ILocator input, string value)
	{
		await input.FillAsync(value);
		await input.DispatchEventAsync("change");
	}

	/// <summary>The text of the stand-in's job <paramref name="n"/>, once it has been kept.</summary>
	private static async Task<string> Job(string folder, int n)
	{
		// D4 pads the number to four digits: job 3 is job-0003.txt.
		var path = Path.Combine(folder, $"job-{n:D4}.txt");
		// Polls up to 50 times every 100 ms, about 5 seconds. If the file never appears, the read
		// below throws.
		for (var i = 0; i < 50 && !File.Exists(path); i++) await Task.Delay(100);
		return await File.ReadAllTextAsync(path);
	}
}
