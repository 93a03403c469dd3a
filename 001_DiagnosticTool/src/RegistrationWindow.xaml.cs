/*
 * Sends a product key, plus optional warranty id, dealer and email, to the licence server through
 * LicenseSettings.Register and shows the outcome. The request runs on a thread-pool thread, and
 * the result comes back to the UI thread through the dispatcher. The register button is disabled
 * while a request is in flight and re-enabled whatever the outcome. The window closes itself only
 * on an "OK" answer.
 */
using System;
using System.Threading;
using System.Windows;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Product registration with the licence server. The main window is hidden while it is open
    /// and shown again when it closes. The only caller (Settings_Screen) opens it with
    /// <c>mandatory</c> false: closing it without registering goes back to the program.
    /// </summary>
    public partial class RegistrationWindow : Window
    {
        public RegistrationWindow(bool mandatory)
        {
            InitializeComponent();
            Title = Diagnostic_Tool.Properties.Resources.AppRegistration;
            lblProductKey.Text = Diagnostic_Tool.Properties.Resources.ProductKey;
            lblWarrantyId.Text = Diagnostic_Tool.Properties.Resources.WarrantyIDNumber;
            lblDealer.Text = Diagnostic_Tool.Properties.Resources.DealerName;
            lblEmail.Text = Diagnostic_Tool.Properties.Resources.Email;
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            // A key that is empty or only whitespace stops here with a message and sends no
            // request; the other three fields may be empty.
            if (txtProductKey.Text.Trim().Length == 0)
            {
                txtMessage.Text = Diagnostic_Tool.Properties.Resources.MustEnterProductKey;
                return;
            }
            btnRegister.IsEnabled = false;
            txtMessage.Text = Diagnostic_Tool.Properties.Resources.Registering;
            // The field values are read here on the UI thread, because the worker delegate below
            // must not touch the text boxes.
            string key = txtProductKey.Text.Trim(), warranty = txtWarrantyId.Text.Trim(), dealer = txtDealer.Text.Trim(), email = txtEmail.Text.Trim();
            ThreadPool.QueueUserWorkItem(delegate
            {
                string message;
                bool ok = false;
                try
                {
                    LicenseSettings.RegistrationResponseType r = App.Instance.LicenseSettings.Register(key, warranty, dealer, email);
                    // Only a non-null response whose result is exactly "OK" counts as success. For
                    // example, a result of "ERROR" with message "bad key" shows RegistrationError,
                    // a space, then "bad key".
                    ok = r != null && "OK".Equals(r.result);
                    message = ok ? "" : Diagnostic_Tool.Properties.Resources.RegistrationError + " " + (r != null ? r.message : "");
                }
                catch (Exception ex)
                {
                    // Any failure of the request or of the JSON parse ends up here and becomes a
                    // CannotRegister message rather than an unhandled exception on the pool
                    // thread.
                    App.Log.DebugException("Registration failed", ex);
                    message = Diagnostic_Tool.Properties.Resources.CannotRegister + " " + ex.Message;
                }
                // Controls may only be changed on the UI thread; on success the message is empty
                // and the window closes.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnRegister.IsEnabled = true;
                    txtMessage.Text = message;
                    if (ok)
                    {
                        Close();
                    }
                }));
            });
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Without a main window there is nothing to restore.
            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Visibility = Visibility.Visible;
            }
        }
    }
}
