/*
 * Shows a message with a Cancel button. Pressing Cancel closes the window, then calls
 * UserCancelled on the screen passed in, if there is one. Close may be called from any thread. The
 * closed flag, set by Window_Closing, makes any later Close call return at once.
 */
using System.ComponentModel;
using System.Windows;
using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Modeless "please wait" window; Cancel tells the owning screen (UserCancelled) and closes.
    /// Closing it again later does nothing.
    /// </summary>
    public partial class CancelMessageWindow : Window
    {
        private readonly Base_Screen screen;
        private bool closed;

        public CancelMessageWindow(string message, Base_Screen owner)
        {
            InitializeComponent();
            screen = owner;
            Title = Diagnostic_Tool.Properties.Resources.AppTitle;
            txtMessage.Text = message;
            // Owner is set only when the main window is visible, because WPF refuses an Owner that
            // has not been shown.
            if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                Owner = Application.Current.MainWindow;
            }
        }

        /// <summary>Closes the window; a second call is harmless.</summary>
        public new void Close()
        {
            if (closed)
            {
                return;
            }
            if (!Dispatcher.CheckAccess())
            {
                // Queued without waiting. When it runs on the UI thread, the closed check runs
                // again.
                Dispatcher.BeginInvoke(new System.Action(Close));
                return;
            }
            base.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            App.Log.Debug("CancelMessageWindow: user cancelled");
            Close();
            if (screen != null)
            {
                screen.UserCancelled();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            closed = true;
        }
    }
}
