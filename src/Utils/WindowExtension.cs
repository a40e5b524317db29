/*
 * Makes a WPF window owned by the main window of the current process through its native handle, so
 * Windows keeps it above that window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace Valbevel.RalraVia.Utils
{
    public static class WindowExtension
    {
        public static void SetOwner(this Window window)
        {
            var process = Process.GetCurrentProcess();
            if (process == null)
            {
                return;
            }

            // A process without a main window yields a zero handle, which leaves the window with
            // no owner.
            var handle = process.MainWindowHandle;
            // The helper is not kept; setting Owner stores the handle on the window itself.
            new WindowInteropHelper(window)
            {
                Owner = handle
            };
        }
    }
}
