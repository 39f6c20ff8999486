using System.Runtime.InteropServices;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace GarmeTo.POS.Services.UI;

/// <summary>
/// Till-mode window shape. In till mode the window runs full screen and a
/// close request raises <see cref="ExitRequested"/> instead of closing;
/// otherwise it runs a normal maximized window. The choice is a device
/// preference (Preferences key <c>till_mode</c>).
/// </summary>
public sealed class TillWindowService
{
	public const string PreferenceKey = "till_mode";

	private bool _allowClose;
	private Microsoft.UI.Xaml.Window? _window;

	/// <summary>Persisted, default OFF.</summary>
	public bool IsTillMode => Preferences.Default.Get(PreferenceKey, false);

	/// <summary>The till window's close was requested while in till mode.</summary>
	public event Action? ExitRequested;

	/// <summary>Installs the close interception and applies the remembered style.</summary>
	public void Attach(Microsoft.UI.Xaml.Window window)
	{
		_window = window;
		var appWindow = AppWindowOf(window);
		// Without an AppWindow there is no close interception and no shaping, but _window is kept
		// for SetTillMode.
		if (appWindow is null) return;

		appWindow.Closing += (_, args) =>
		{
			// Till mode is read on each close, so SetTillMode takes effect here at once; Exit sets
			// _allowClose so its own quit passes.
			if (_allowClose || !IsTillMode) return;
			args.Cancel = true;
			ExitRequested?.Invoke();
		};

		Shape(appWindow, IsTillMode);
	}

	private static AppWindow AppWindowOf(Microsoft.UI.Xaml.Window window)
		=> AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(
			WindowNative.GetWindowHandle(window)));

	private static void Shape(AppWindow appWindow, bool tillMode)
	{
		if (tillMode)
		{
			appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
		}
		else
		{
			// Maximize is only reachable through the overlapped presenter, so that presenter is
			// set first.
			appWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
			if (appWindow.Presenter is OverlappedPresenter overlapped)
				overlapped.Maximize();
		}
	}

	public void SetTillMode(bool on)
	{
		// Saved before reshaping, so the choice still applies at the next Attach when no window is
		// attached yet.
		Preferences.Default.Set(PreferenceKey, on);
		if (_window is not null)
		{
			var appWindow = AppWindowOf(_window);
			if (appWindow is not null) Shape(appWindow, on);
		}
	}

	/// <summary>Close the till window for real.</summary>
	public void Exit()
	{
		// Must be set before Quit, or the Closing handler would cancel this close in till mode.
		_allowClose = true;
		Application.Current?.Quit();
	}

	/// <summary>Relaunch this till process.</summary>
	public void Restart()
	{
		var exe = Environment.ProcessPath;
		if (!string.IsNullOrEmpty(exe) && OperatingSystem.IsWindows())
		{
			// Detached relaunch after a short delay, so this process can exit first.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
			{
				FileName = "cmd.exe",
				Arguments = "/c timeout /t 2 /nobreak >nul & start \"\" \"" + exe + "\"",
				WorkingDirectory = Path.GetDirectoryName(exe) ?? ".",
				UseShellExecute = false,
				CreateNoWindow = true
			});
		}
		// Runs even when the relaunch is skipped for lack of a path or outside Windows.
		Exit();
	}
}
