using System.Windows;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Asks for the web proxy's user name and password when the internet check finds that the
    /// proxy needs credentials; they are kept in the settings ProxyUser/ProxyPass, which the
    /// internet check uses.
    /// </summary>
    public partial class ProxyCredentialsWindow : Window
    {
        public ProxyCredentialsWindow()
        {
            InitializeComponent();
            Title = Diagnostic_Tool.Properties.Resources.ProxyCredentials;
            txtPrompt.Text = Diagnostic_Tool.Properties.Resources.EnterYourProxyCredentials;
            lblUsername.Text = Diagnostic_Tool.Properties.Resources.Username;
            lblPassword.Text = Diagnostic_Tool.Properties.Resources.Password;
            txtUsername.Text = Diagnostic_Tool.Properties.Settings.Default.ProxyUser;
            if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                Owner = Application.Current.MainWindow;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Diagnostic_Tool.Properties.Settings.Default.ProxyUser = txtUsername.Text.Trim();
            Diagnostic_Tool.Properties.Settings.Default.ProxyPass = txtPassword.Password;
            Diagnostic_Tool.Properties.Settings.Default.Save();
            DialogResult = true;
        }
    }
}
