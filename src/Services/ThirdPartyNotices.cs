/*
 * Holds a fixed list of notices, each tagged with one of the three group names in Groups. A notice
 * carries its licence text either inline in Text or as an app-package path in File. SQLite's text
 * is inline and the others point at files, with the three .NET entries sharing one file.
 */
namespace GarmeTo.POS.Services;

/// <summary>
/// The outside components this build ships, with their licences, for the open-source notices
/// page. Full licence texts are app-package files under notices/.
/// </summary>
public static class ThirdPartyNotices
{
	/// <summary>
	/// Version, Note, Text and File are optional; SQLite has no Version, and only Font Awesome has
	/// a Note.
	/// </summary>
	public sealed record Notice(string Group, string Name, string Licence, string Copyright,
		string? Version = null, string? Note = null, string? Text = null, string? File = null);

	public static IEnumerable<string> Groups { get; } = ["Runtime", "User interface", "Till engine"];

	/// <summary>
	/// Both collections are built once, on the class's first use, and each read returns the same
	/// instances; every entry's Group is one of the three names above.
	/// </summary>
	public static IEnumerable<Notice> All { get; } =
	[
		new("Runtime", ".NET MAUI", "MIT", "Copyright (c) .NET Foundation and Contributors",
			"10.0.100", File: "notices/dotnet.txt"),
		new("Runtime", "ASP.NET Core and Blazor", "MIT", "Copyright (c) .NET Foundation and Contributors",
			"10.0", File: "notices/dotnet.txt"),
		new("Runtime", "System.IO.Ports, System.Drawing.Common, System.Security.Cryptography.ProtectedData", "MIT",
			"Copyright (c) .NET Foundation and Contributors", "10.0.15", File: "notices/dotnet.txt"),
		new("User interface", "Bootstrap", "MIT", "Copyright (c) 2011-2026 The Bootstrap Authors",
			"5.3", File: "notices/bootstrap.txt"),
		new("User interface", "Font Awesome Free", "CC BY 4.0, SIL OFL 1.1, MIT", "Copyright (c) Fonticons, Inc.",
			"7", "Icons under CC BY 4.0, fonts under the SIL OFL 1.1, code under MIT.", File: "notices/fontawesome.txt"),
		new("Till engine", "SQLite", "Public domain", "The authors of SQLite have dedicated it to the public domain.",
			Text: "The author disclaims copyright to this source code. In place of a legal notice, here is a blessing:\n\n" +
				"May you do good and not evil.\nMay you find forgiveness for yourself and forgive others.\n" +
				"May you share freely, never taking more than you give."),
		new("Till engine", "OpenSSL", "Apache-2.0", "Copyright (c) 1998-2025 The OpenSSL Project Authors",
			"3", File: "notices/apache-2.0.txt"),
	];
}
