/*
 * Asks a yes/no question in a modal window under the program's title; the caller reads Response
 * after ShowDialog returns.
 */
using System.Windows;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Modal yes/no question; Response is "yes" or "no" ("no" also when the window is closed).
    /// </summary>
    public partial class YesNoDialogWindow : Window
    {
        public YesNoDialogWindow(string message)
        {
            InitializeComponent();
            Title = Diagnostic_Tool.Properties.Resources.AppTitle;
            txtMessage.Text = message;
            // Starts as "no", so closing the window without pressing a button answers no.
            Response = "no";
            // The main window becomes the owner only when it exists and is visible, which keeps
            // the dialog in front of it.
            if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                Owner = Application.Current.MainWindow;
            }
        }

        public string Response { get; private set; }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            Response = "yes";
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            Response = "no";
            DialogResult = false;
        }
    }
}
