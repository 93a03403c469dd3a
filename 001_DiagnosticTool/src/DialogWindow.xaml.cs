/*
 * Shows a message in a window titled with the application title; OK sets DialogResult, which
 * closes the window when it was opened with ShowDialog.
 */
using System.Windows;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Modal message with an OK button.
    /// </summary>
    public partial class DialogWindow : Window
    {
        public DialogWindow(string message)
        {
            InitializeComponent();
            Title = Diagnostic_Tool.Properties.Resources.AppTitle;
            txtMessage.Text = message;
            // WPF rejects an owner that has not been shown, so the dialog stays ownerless before
            // the main window appears.
            if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                Owner = Application.Current.MainWindow;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
