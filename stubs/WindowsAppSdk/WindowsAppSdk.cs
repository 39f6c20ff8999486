// Stand-in for the Windows App SDK (Windows only): the types TillWindowService names, so that it
// compiles unchanged. The Host creates the one Window; its handle finds its AppWindow, whose close
// request the Host raises (RequestClose) as the window's close button would.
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
    public class Window
    {
        internal static readonly System.Collections.Generic.List<Window> Created = new();
        public Window() { lock (Created) Created.Add(this); }
        public Microsoft.UI.Windowing.AppWindow AppWindow { get; } = new();
    }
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

        public static AppWindow GetFromWindowId(Microsoft.UI.WindowId id)
        {
            lock (Microsoft.UI.Xaml.Window.Created)
                return id.Value == 0 ? null! : Microsoft.UI.Xaml.Window.Created[(int)id.Value - 1].AppWindow;
        }

        /// <summary>A close request: raises Closing; true when no handler cancelled it.</summary>
        public bool RequestClose()
        {
            var args = new AppWindowClosingEventArgs();
            Closing?.Invoke(this, args);
            return !args.Cancel;
        }

        public void SetPresenter(AppWindowPresenterKind kind) { }
    }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static nint GetWindowHandle(object window)
        {
            lock (Microsoft.UI.Xaml.Window.Created)
                return window is Microsoft.UI.Xaml.Window w ? Microsoft.UI.Xaml.Window.Created.IndexOf(w) + 1 : 0;
        }
    }
}
