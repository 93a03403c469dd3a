using System.Linq;
using System.Windows.Controls;
using Visiblox.Charts;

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

        /// <summary>
        /// Finds the chart behaviour with the given tag among the behaviours of the charts on this
        /// screen; default(T) when there is none.
        /// </summary>
        protected T GetBehaviour<T>(string tag) where T : BehaviourBase
        {
            foreach (Chart chart in FindCharts(this))
            {
                BehaviourManager manager = chart.Behaviour as BehaviourManager;
                if (manager == null)
                {
                    continue;
                }
                T found = manager.Behaviours.OfType<T>().FirstOrDefault(b => Equals(b.Tag, tag));
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static System.Collections.Generic.IEnumerable<Chart> FindCharts(System.Windows.DependencyObject parent)
        {
            foreach (object child in System.Windows.LogicalTreeHelper.GetChildren(parent))
            {
                System.Windows.DependencyObject d = child as System.Windows.DependencyObject;
                if (d == null)
                {
                    continue;
                }
                if (d is Chart)
                {
                    yield return (Chart)d;
                }
                foreach (Chart c in FindCharts(d))
                {
                    yield return c;
                }
            }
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
