using System.Windows;
using System.Windows.Controls;

namespace Diagnostic_Tool.Controls
{
    /// <summary>
    /// The back button of a screen: goes back to the ScreenManager's Back_Screen.
    /// </summary>
    public partial class Back : UserControl
    {
        public Back()
        {
            InitializeComponent();
            string text = Diagnostic_Tool.Properties.Resources.Back;
            if (!string.IsNullOrEmpty(text))
            {
                txtBack.Text = "\u2190 " + text;
            }
        }

        /// <summary>
        /// Also called directly by screens, with (this, null).
        /// </summary>
        public void btnBack_Click(object sender, RoutedEventArgs e)
        {
            App.Log.Debug("Back button");
            App.Instance.ScreenManager.GoBack();
        }
    }
}
