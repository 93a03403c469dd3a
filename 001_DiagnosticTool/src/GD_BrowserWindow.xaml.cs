using System;
using System.Windows;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Browser window for a guided-diagnostics page or picture.
    /// </summary>
    public partial class GD_BrowserWindow : Window
    {
        public GD_BrowserWindow()
        {
            InitializeComponent();
            Title = Diagnostic_Tool.Properties.Resources.AppTitle;
        }

        /// <summary>Shows the page at <paramref name="url"/>.</summary>
        public void SetContent(string url)
        {
            App.Log.Debug("GD_BrowserWindow: " + url);
            try
            {
                browser.Navigate(new Uri(url, UriKind.RelativeOrAbsolute));
            }
            catch (Exception ex)
            {
                App.Log.DebugException("GD_BrowserWindow cannot show " + url, ex);
            }
        }
    }
}
