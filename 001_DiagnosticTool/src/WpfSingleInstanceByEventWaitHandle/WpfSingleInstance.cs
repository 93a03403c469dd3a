using System;
using System.Threading;
using System.Windows;

namespace WpfSingleInstanceByEventWaitHandle
{
    /// <summary>
    /// Keeps one instance of the program: a second start wakes the first one (its main window
    /// comes to the front) and ends itself.
    /// </summary>
    public static class WpfSingleInstance
    {
        private static EventWaitHandle eventWaitHandle;

        /// <summary>
        /// Call at start-up. Returns false (and shuts this instance down) when another instance runs.
        /// </summary>
        public static bool Make(string appName, SingleInstanceModes mode = SingleInstanceModes.ForEveryUser)
        {
            string name = appName + "_SingleInstance_" + (mode == SingleInstanceModes.ForEveryUser ? "AllUsers" : Environment.UserName);
            bool created;
            eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, name, out created);
            if (!created)
            {
                eventWaitHandle.Set();
                Application.Current.Shutdown();
                return false;
            }

            Thread waiter = new Thread(() =>
            {
                while (eventWaitHandle.WaitOne())
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Window w = Application.Current.MainWindow;
                        if (w == null)
                        {
                            return;
                        }
                        if (w.WindowState == WindowState.Minimized)
                        {
                            w.WindowState = WindowState.Normal;
                        }
                        w.Activate();
                    }));
                }
            });
            waiter.IsBackground = true;
            waiter.Start();
            return true;
        }
    }
}
