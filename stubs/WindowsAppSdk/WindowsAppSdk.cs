// Stand-in for the Windows App SDK (Windows only): the types TillWindowService names, so that it
// compiles unchanged. Off Windows there is no native window: GetFromWindowId finds no AppWindow.
namespace Microsoft.UI
{
    public struct WindowId { public ulong Value; }

    public static class Win32Interop
    {
        public static WindowId GetWindowIdFromWindow(nint hwnd) => new() { Value = (ulong)hwnd };
    }
}

namespace Microsoft.UI.Xaml
{
    public class Window { }
}

namespace Microsoft.UI.Windowing
{
    public enum AppWindowPresenterKind { Default, CompactOverlay, FullScreen, Overlapped }

    public class AppWindowPresenter { }

    public class OverlappedPresenter : AppWindowPresenter
    {
        public void Maximize() { }
    }

    public class AppWindowClosingEventArgs
    {
        public bool Cancel { get; set; }
    }

    public class AppWindow
    {
        public AppWindowPresenter Presenter { get; private set; } = new OverlappedPresenter();
        public event System.Action<AppWindow, AppWindowClosingEventArgs>? Closing;

        public static AppWindow GetFromWindowId(Microsoft.UI.WindowId id) => null!;

        public void SetPresenter(AppWindowPresenterKind kind) { }
    }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static nint GetWindowHandle(object window) => 0;
    }
}
