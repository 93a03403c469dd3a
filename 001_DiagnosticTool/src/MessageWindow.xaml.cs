using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : Window
    {
        /// <summary>
        /// While this is true, every close request is cancelled, including the user's. Only DoClose
        /// clears it.
        /// </summary>
        bool noClose;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"><see cref="string"/> containing the message to display</param>
        /// <param name="noclose">Optional parameter defaulted to false which if true prevents the window
        /// being closed</param>
        public MessageWindow(string message, bool noclose = false)
        {
            InitializeComponent();
            tbMessage.Text = message;
            noClose = noclose;
            App.Log.Debug("MessageWindow started with message - " + message);
        }

        /// <summary>
        /// Force the close of the window
        /// </summary>
        public void DoClose()
        {
            // The flag must be cleared before Close, because MessageWindow_Closing checks it.
            noClose = false;
            this.Close();
        }

        /// <summary>
        /// Event to handle Closing requests for the window
        /// </summary>
        /// <param name="sender"><see cref="object"/> describing who sent the request</param>
        /// <param name="e"><see cref="CancelEventArgs"/> contains information about the request</param>
        private void MessageWindow_Closing(object sender, CancelEventArgs e)
        {
            if (noClose)
            {
                e.Cancel = true;
            }
        }
    }
}
