/*
 * Runs a WPF window on its own STA background thread with its own dispatcher loop. Start creates
 * the thread and blocks until that thread has published its Dispatcher. ShowWindow and Invoke then
 * run work synchronously on that dispatcher, and Join waits for the thread to end. Closing the
 * first window shuts the dispatcher down, which ends the thread.
 */
namespace ASCOM.LANVENO
{
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;

    public static class WpfThreadedWindow
    {
        private static Thread _mainThread;
        public static Window Window { get; private set; }
        public static Dispatcher Dispatcher { get; private set; }


        public static void Join()
        {
            _mainThread?.Join();
        }

        /// <summary>
        /// Polls every 100 ms until the new thread has set Dispatcher, so callers can use
        /// ShowWindow and Invoke as soon as Start returns. The thread is marked as background, so
        /// it does not keep the process alive.
        /// </summary>
        public static void Start(Func<Window> createWindow, bool dialog, Action<bool> onOk = null)
        {
            if (createWindow == null)
            {
                throw new ArgumentNullException(nameof(createWindow));
            }

            _mainThread = new Thread(() =>
                                     {
                                         Dispatcher = Dispatcher.CurrentDispatcher;
                                         // With a DispatcherSynchronizationContext installed,
                                         // awaits on this thread resume on the dispatcher.
                                         SynchronizationContext.SetSynchronizationContext(
                                             new DispatcherSynchronizationContext(Dispatcher));

                                         Window = createWindow();
                                         // A null window ends the thread here without running the
                                         // dispatcher loop. Dispatcher is already set at this
                                         // point, so Start still returns.
                                         if (Window == null)
                                         {
                                             return;
                                         }

                                         // Closing the window queues a shutdown, which makes
                                         // Dispatcher.Run below return and the thread finish.
                                         Window.Closed += (_, _) => Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                                         if (dialog)
                                         {
                                             // ShowDialog blocks in its own loop, so onOk runs
                                             // after the window closes. It receives true only when
                                             // DialogResult was true.
                                             onOk?.Invoke(true == Window.ShowDialog());
                                         }
                                         else
                                         {
                                             Window.Show();
                                         }

                                         Dispatcher.Run();
                                         Window = null;
                                     })
                     {
                         Name       = "Main WPF Thread",
                     };
            _mainThread.SetApartmentState(ApartmentState.STA);
            _mainThread.IsBackground = true;
            _mainThread.Start();

            // waiting for window...
            while (Dispatcher == null)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Creates and shows a further window on the existing dispatcher and returns it. Invoke is
        /// synchronous, so for a dialog this returns only after the dialog closes. Before Start,
        /// Dispatcher is null, and null is returned without calling createWindow.
        /// </summary>
        public static Window ShowWindow(Func<Window> createWindow, bool dialog, Action<bool> onOk = null, Action<object, EventArgs> onClose = null)
        {
            if (createWindow == null)
            {
                throw new ArgumentNullException(nameof(createWindow));
            }

            Window window = null;
            Dispatcher?.Invoke(() =>
                               {
                                   window = createWindow();
                                   if (onClose != null)
                                   {
                                       window.Closing += (s, a) => onClose(s, a);
                                   }

                                   if (dialog)
                                   {
                                       onOk?.Invoke(true == window.ShowDialog());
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
