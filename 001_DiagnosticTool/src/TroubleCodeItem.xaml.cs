/*
 * Shows one trouble-code row and opens the details or freeze-frame screen for it. The constructor
 * keeps the id, description and code for those screens. Each button calls
 * ScreenManager.ScreenChanged first, so the current screen's work stops. It then puts the target
 * screen in the main window and calls that screen's Setup.
 */
using System.Windows;
using System.Windows.Controls;
using PRIVIVANVehicle;

namespace Diagnostic_Tool
{
    /// <summary>
    /// One row of the trouble code list: ECU, code number and text, with buttons for the code's
    /// details and its freeze-frame data. A row without a trouble code is a plain message row.
    /// </summary>
    public partial class TroubleCodeItem : UserControl
    {
        public TroubleCode troubleCode;
        private readonly int id;
        private readonly string description;

        public TroubleCodeItem(int id, string codeNumber, string description, string status, TroubleCode tc)
        {
            InitializeComponent();
            this.id = id;
            this.troubleCode = tc;
            this.description = description;
            tbCodeNumber.Text = codeNumber;
            // For example, description "Low voltage" with status "active" shows "Low voltage
            // (active)".
            tbCodeText.Text = string.IsNullOrEmpty(status) ? description : description + " (" + status + ")";
            // The ECU text is empty when there is no code or the code has no ECU.
            tbECUTypeIdentifier.Text = tc != null && tc.Ecu != null ? tc.Ecu.Description : "";
            btnDetails.Content = Diagnostic_Tool.Properties.Resources.Diagram;
            btnFreezeFrame.Content = Diagnostic_Tool.Properties.Resources.FreezeFrame;
            if (tc == null)
            {
                // With the buttons hidden, a message row can never open the freeze-frame screen
                // with a null code.
                pnlButtons.Visibility = Visibility.Collapsed;
            }
        }

        private void btnDetails_Click(object sender, RoutedEventArgs e)
        {
            ScreenManager sm = App.Instance.ScreenManager;
            sm.ScreenChanged();
            ((MainWindow)App.Instance.MainWindow).MainContentPresenter.Content = sm.TC_Details_Screen;
            // The code number is read back from the row's text, which holds the codeNumber given
            // to the constructor.
            sm.TC_Details_Screen.Setup(tbCodeNumber.Text, id, description);
        }

        private void btnFreezeFrame_Click(object sender, RoutedEventArgs e)
        {
            ScreenManager sm = App.Instance.ScreenManager;
            sm.ScreenChanged();
            ((MainWindow)App.Instance.MainWindow).MainContentPresenter.Content = sm.TC_FreezeFrame_Screen;
            sm.TC_FreezeFrame_Screen.Setup(troubleCode, description);
        }
    }
}
