/*
 * Shows one of three camera setup windows as a modal dialog and returns true only when ShowDialog
 * returns true. The window is shown on an STA thread, using a new one when the caller's thread is
 * not STA. It is owned by the window that was in the foreground when the call was made. A
 * synchronization context is added for the time of the dialog if none exists, and the window is
 * brought to the front once it has loaded.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ASCOM.LANVENO.Camera.LocalServer.Cobalt;
using ASCOM.LANVENO.Camera.LocalServer.Kepler;
using ASCOM.LANVENO.Camera.LocalServer.Legacy;
using ASCOM.LANVENO.Camera.LocalServer.Legacy.UI;
using ASCOM.LANVENO.Cobalt.UI;
using ASCOM.LANVENO.Kepler.UI;

#nullable enable

namespace ASCOM.LANVENO.LocalServer.Camera
{
    internal static class WpfSetupDialogHost
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        internal static bool ShowKepler(KeplerCamera camera)
        {
            return ShowWindow(() => new LanvenoProCameraView(camera));
        }

        internal static bool ShowCobalt(CobaltCamera camera)
        {
            return ShowWindow(() => new LanvenoCobaltCameraView(camera));
        }

        internal static bool ShowLegacy(LegacyCamera camera)
        {
            return ShowWindow(() => new LanvenoLegacyCameraView(camera));
        }

        private static bool ShowWindow(Func<Window> createWindow)
        {
            // The foreground window is read on the calling thread, before any switch to another
            // thread.
            IntPtr ownerHwnd = GetForegroundWindow();
            return ShowWindow(createWindow, ownerHwnd);
        }

        private static bool ShowWindow(Func<Window> createWindow, IntPtr ownerHwnd)
        {
            // WPF windows need an STA thread, so other callers go through a new STA thread.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                return ShowWindowOnStaThread(createWindow, ownerHwnd);
            }

            SynchronizationContext? previousContext = SynchronizationContext.Current;
            if (previousContext is null)
            {
                // This gives the view-model's TaskScheduler.FromCurrentSynchronizationContext a
                // context that posts to this thread's dispatcher.
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
            }

            try
            {
                Window window = createWindow();
                PrepareForegroundDialog(window, ownerHwnd);
                return window.ShowDialog() == true;
            }
            finally
            {
                if (previousContext is null)
                {
                    // Only a context added here is removed, so a caller's own context is left in
                    // place.
                    SynchronizationContext.SetSynchronizationContext(null);
                }
            }
        }

        private static bool ShowWindowOnStaThread(Func<Window> createWindow, IntPtr ownerHwnd)
        {
            bool result = false;
            Exception? exception = null;
            Thread thread = new(() =>
            {
                try
                {
                    result = ShowWindow(createWindow, ownerHwnd);
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            })
            {
                // As a background thread it does not keep the process alive. The caller waits for
                // it through Join.
                IsBackground = true,
                Name = "LANVENO.LocalServer.WpfSetupDialog"
            };

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join blocks until the dialog closes, so the result and any exception are set by the
            // time they are read.
            thread.Join();

            if (exception is not null)
            {
                // An exception from the dialog thread is thrown again on the calling thread.
                throw exception;
            }

            return result;
        }

        private static void PrepareForegroundDialog(Window window, IntPtr ownerHwnd)
        {
            // With no foreground window, the dialog has no owner and is centred on the screen.
            if (ownerHwnd != IntPtr.Zero)
            {
                new WindowInteropHelper(window).Owner = ownerHwnd;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            window.ShowActivated = true;
            // Bringing the window to the front waits for Loaded, when the window exists on screen.
            window.Loaded += (_, _) => BringToFront(window);
        }

        private static void BringToFront(Window window)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            // Topmost is set for a moment to lift the window above others.
            window.Topmost = true;
            window.Activate();
            window.Focus();

            // At ApplicationIdle priority, Topmost is turned off again, so the dialog does not
            // stay above every other window.
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                window.Topmost = false;
                window.Activate();
                window.Focus();
            }), DispatcherPriority.ApplicationIdle);
        }
    }
}
