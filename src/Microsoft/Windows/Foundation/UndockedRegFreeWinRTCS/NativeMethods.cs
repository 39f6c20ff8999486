/*
 * Declares a P/Invoke binding to the WindowsAppRuntime_EnsureIsLoaded export of
 * Microsoft.WindowsAppRuntime.dll, which returns the export's raw int result.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;
static class NativeMethods
{
    [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
