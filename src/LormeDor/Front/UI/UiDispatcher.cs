/*
 * Runs code on the plugin's own WPF thread: one background STA thread that runs a dispatcher and
 * is started on first use. Windows are created and shown there.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace LormeDor.Front.UI
{
    public static class UiDispatcher
    {
        private static readonly object Locker = new object();
        private static Dispatcher _dispatcher;

        /// <summary>
        /// Runs the action on the dispatcher thread and returns when it has finished (a modal window
        /// has been closed), so the caller can read the results right after. An exception thrown by
        /// the action reaches the caller.
        /// </summary>
        public static void DispatcherCallback(Action action)
        {
            GetDispatcher().Invoke(action);
        }

        private static Dispatcher GetDispatcher()
        {
            lock (Locker)
            {
                if (_dispatcher != null && !_dispatcher.HasShutdownStarted)
                {
                    return _dispatcher;
                }

                var started = new TaskCompletionSource<Dispatcher>();
                var thread = new Thread(() =>
                {
                    started.SetResult(Dispatcher.CurrentDispatcher);
                    Dispatcher.Run();
                })
                {
                    IsBackground = true,
                    Name = "Plugin UI"
                };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                _dispatcher = started.Task.Result;
                return _dispatcher;
            }
        }
    }
}
