using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Playwright;
using Xunit;

// One class at a time: two tills, their browsers and stand-ins at once on two cores made the pages lag behind clicks.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarmeTo.POS.Tests;

/// <summary>
/// The till as the README starts it: the Host on 127.0.0.1 over a data folder of its own, and
/// headless Chromium on it. One browser page at a time.
/// </summary>
public class TillFixture : IAsyncLifetime
{
	public static readonly string Root = FindRoot();
	public string DataHome { get; } = Directory.CreateTempSubdirectory("garmeto-test-").FullName;
	public string Url { get; private set; } = "";
	/// <summary>PosHome.Directory for the Host: LocalApplicationData (XDG_DATA_HOME) / GarmeTo.POS.</summary>
	public string DataFolder => Path.Combine(DataHome, ".local", "share", "GarmeTo.POS");
	public StringWriterLog HostLog { get; } = new();

	private Process? _host;
	private IPlaywright? _playwright;
	private IBrowser? _browser;

	/// <summary>Runs before the Host starts: a subclass lays out the data folder here.</summary>
	protected virtual void PrepareData() { }

	/// <summary>True once the Host process has ended; waits up to <paramref name="timeout"/>.</summary>
	public async Task<bool> HostExitsWithinAsync(TimeSpan timeout)
	{
		using var cts = new CancellationTokenSource(timeout);
		try { await _host!.WaitForExitAsync(cts.Token); } catch (OperationCanceledException) { }
		return _host!.HasExited;
	}

	/// <summary>Sends SIGTERM to the Host, this machine's way of closing the till window.</summary>
	public void CloseHostWindow() => Process.Start("kill", $"-TERM {_host!.Id}")!.WaitForExit();

	public async Task InitializeAsync()
	{
		PrepareData();
		var port = FreePort();
		Url = $"http://127.0.0.1:{port}";
		var hostDll = Path.Combine(Root, "stubs", "Host", "bin", BuildConfig, "net10.0", "GarmeTo.POS.Host.dll");
		var start = new ProcessStartInfo("dotnet", $"\"{hostDll}\" --urls {Url}")
		{
			WorkingDirectory = Path.GetDirectoryName(hostDll)!,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		start.Environment["HOME"] = DataHome;
		start.Environment["XDG_DATA_HOME"] = Path.Combine(DataHome, ".local", "share");
		start.Environment["GARMETO_POS_ENCRYPT"] = "0";
		_host = Process.Start(start)!;
		_host.OutputDataReceived += (_, e) => HostLog.Add(e.Data);
		_host.ErrorDataReceived += (_, e) => HostLog.Add(e.Data);
		_host.BeginOutputReadLine();
		_host.BeginErrorReadLine();

		using var http = new HttpClient();
		for (var i = 0; ; i++)
		{
			try { if ((await http.GetAsync(Url)).IsSuccessStatusCode) break; }
			catch (HttpRequestException) when (i < 120 && !_host.HasExited) { }
			await Task.Delay(500);
		}

		_playwright = await Playwright.CreateAsync();
		_browser = await _playwright.Chromium.LaunchAsync(new()
		{
			ExecutablePath = "/usr/bin/chromium",
			Args = ["--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
				"--disable-component-update", "--disable-sync"],
		});
	}

	/// <summary>A fresh page; console errors and page errors are collected into <paramref name="errors"/>.</summary>
	public async Task<IPage> OpenAsync(string path, List<string> errors)
	{
		var page = await _browser!.NewPageAsync(new() { BaseURL = Url, ViewportSize = new() { Width = 1280, Height = 900 } });
		page.Console += (_, m) => { if (m.Type == "error") errors.Add(m.Text); };
		page.PageError += (_, e) => errors.Add(e);
		await page.GotoAsync(path);
		return page;
	}

	public async Task DisposeAsync()
	{
		if (_browser is not null) await _browser.CloseAsync();
		_playwright?.Dispose();
		if (_host is { HasExited: false }) { _host.Kill(true); await _host.WaitForExitAsync(); }
		try { Directory.Delete(DataHome, true); } catch (IOException) { }
	}

	internal static string BuildConfig =>
		AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";

	internal static int FreePort()
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		var port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	private static string FindRoot()
	{
		var dir = new DirectoryInfo(AppContext.BaseDirectory);
		while (!File.Exists(Path.Combine(dir.FullName, "GarmeTo.POS.sln"))) dir = dir.Parent!;
		return dir.FullName;
	}
}

/// <summary>The Host's output, kept for the assertions.</summary>
public sealed class StringWriterLog
{
	private readonly List<string> _lines = new();
	public void Add(string? line) { if (line is not null) lock (_lines) _lines.Add(line); }
	public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }
}
