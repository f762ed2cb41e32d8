/*
 * Hosts WPF windows on a dedicated STA background thread that has its own Dispatcher. Start must
 * be called first: it launches the thread, which publishes the Dispatcher, creates and shows the
 * first window, then pumps messages until that window closes. ShowWindow and Invoke run later work
 * on that same thread and do nothing while Dispatcher is null.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ASCOM.LANVENO
{
    public static class WpfThreadedWindow
    {
        private static Thread _mainThread;

        public static Window Window { get; private set; }

        
        public static Dispatcher Dispatcher { get; private set; }

        public static void Join()
        {
            _mainThread?.Join();
        }
        
        public static void Start(
            Func<Window> createWindow,
            bool dialog,
            Action<bool> onOk = null)
        {
            if (createWindow == null)
            {
                throw new ArgumentNullException(nameof(createWindow));
            }

            _mainThread = new Thread(() =>
            {
                Dispatcher = Dispatcher.CurrentDispatcher;
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherSynchronizationContext(Dispatcher));

                Window = createWindow();
                // With no window, the thread ends here without running the message loop, although
                // Dispatcher is already set.
                if (Window == null) return;

                Window.Closed += (_, __) =>
                {
                    Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                };

                // ShowDialog pumps its own loop, and onOk gets true only for a DialogResult of
                // true. Afterwards Run still starts and exits once the queued shutdown is
                // processed.
                if (dialog)
                {
                    //Application only runs on a single STA thread
                    onOk?.Invoke(
                        true == Window.ShowDialog());
                }
                else
                {
                    Window.Show();
                }

                Dispatcher.Run();

                Window = null;
            })
            {
                Name = "Main WPF Thread"
            };

            _mainThread.SetApartmentState(ApartmentState.STA);

            // As a background thread it does not keep the process alive.
            _mainThread.IsBackground = true;
            _mainThread.Start();

            // Start returns only after the new thread has published Dispatcher, checking every 100
            // ms.
            while (Dispatcher == null)
                Thread.Sleep(100);
        }


        public static Window ShowWindow(
            Func<Window> createWindow,
            bool dialog,
            Action<bool> onOk = null,
            Action<object, EventArgs> onClose = null)
        {
            if (createWindow == null)
                throw new ArgumentNullException(nameof(createWindow));

            Window window = null;
            // Runs synchronously on the WPF thread, so for a dialog the caller stays blocked until
            // it closes. With no Dispatcher, createWindow is never called and null is returned.
            Dispatcher?.Invoke(() =>
            {
                window = createWindow();

                if (onClose != null)
                {
                    window.Closing += (s, a) => onClose(s, a);
                }

                if (dialog)
                {
                    onOk?.Invoke(
                        true == window.ShowDialog());
                }
                else
                {
                    window.Show();
                }
            });
            return window;
        }

        public static void Invoke(Action callback)
        {
            Dispatcher?.Invoke(callback);
        }
    }
}
