using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace GarmeTo.POS.Tests;

/// <summary>A till whose database file is junk, not SQLite: the Host starts over it.</summary>
public sealed class LockedTillFixture : TillFixture
{
	public static readonly byte[] Junk = Enumerable.Range(0, 8192).Select(i => (byte)(i * 7 + 3)).ToArray();
	public string DbPath => Path.Combine(DataFolder, "garmeto_pos.db");

	protected override void PrepareData()
	{
		Directory.CreateDirectory(DataFolder);
		File.WriteAllBytes(DbPath, Junk);
	}
}

/// <summary>Job 3: recovering a till whose data cannot be opened.</summary>
public sealed class DataLockedTests(LockedTillFixture till) : IClassFixture<LockedTillFixture>
{
	[Fact]
	public async Task UnreadableDataIsSetAsideAndTillStartsEmpty()
	{
		var errors = new List<string>();
		var page = await till.OpenAsync("/", errors);
		await Expect(page).ToHaveURLAsync("/DataLocked");
		await Expect(page.GetByText("The till's data is locked")).ToBeVisibleAsync();

		await page.GetByRole(AriaRole.Button, new() { Name = "Start with empty data", Exact = true }).ClickAsync();
		await page.GetByRole(AriaRole.Button, new() { Name = "Set the data aside and start empty" }).ClickAsync();
		await Expect(page).ToHaveURLAsync("/Welcome");

		// Set aside, not deleted: the junk is still in the data folder under another name.
		Assert.Contains(Directory.GetFiles(till.DataFolder),
			f => f != till.DbPath && File.ReadAllBytes(f).AsSpan().SequenceEqual(LockedTillFixture.Junk));
		Till.AssertNoErrors(till, errors);
	}
}
