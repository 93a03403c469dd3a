using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Diagnostic_Tool.Controls
{
    /// <summary>
    /// Preferences button of the engine selection screen: opens a small panel with the user's
    /// preference the screen reads (ConfirmOptionalUpdates: ask before an optional ECU update),
    /// kept by the PreferencesManager.
    /// </summary>
    public partial class Preferences : UserControl
    {
        private bool loading;

        public Preferences()
        {
            InitializeComponent();
            PreferencesButton.ToolTip = Diagnostic_Tool.Properties.Resources.Preferences;
            chkConfirmOptionalUpdates.Content = "ConfirmOptionalUpdates";
        }

        private void PreferencesButton_Click(object sender, RoutedEventArgs e)
        {
            loading = true;
            chkConfirmOptionalUpdates.IsChecked = PreferencesManager.ManagerObj.GetBool("ConfirmOptionalUpdates");
            loading = false;
            PreferencesPopup.IsOpen = true;
        }

        private void Preference_Changed(object sender, RoutedEventArgs e)
        {
            if (loading)
            {
                return;
            }
            Dictionary<string, string> d = PreferencesManager.ManagerObj.PreferencesDict;
            d["ConfirmOptionalUpdates"] = chkConfirmOptionalUpdates.IsChecked == true ? "true" : "false";
            PreferencesManager.ManagerObj.PreferencesDict = d;
        }
    }
}
