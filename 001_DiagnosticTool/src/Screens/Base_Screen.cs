using System.Windows.Controls;

namespace Diagnostic_Tool.Screens
{
    /// <summary>
    /// Base of every screen the ScreenManager shows in the main window.
    /// </summary>
    public class Base_Screen : UserControl
    {
        /// <summary>
        /// Called each time the screen is shown (also by ScreenManager.GoBack); screens fill
        /// themselves here.
        /// </summary>
        public virtual void StartScreen()
        {
            App.Log.Debug("StartScreen " + GetType().Name);
        }

        /// <summary>
        /// Called by the CancelMessageWindow when the user cancels the operation the screen is
        /// waiting for.
        /// </summary>
        public virtual void UserCancelled()
        {
            App.Log.Debug("UserCancelled " + GetType().Name);
        }
    }
}

namespace Diagnostic_Tool.Screens.Base_Screens
{
    /// <summary>
    /// The namespace ScreenManager imports; no type of it is named anywhere.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}
