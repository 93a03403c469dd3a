using System;
using System.Windows;
using System.Windows.Input;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Holds the five Ctrl+Shift hot keys registered on the main window for the life of this
    /// object.
    /// </summary>
    public class HotKeys
    {
        HotKey hotKeyLogLatencyTest;            // Ctrl-Shift-C  - Enables/Disables communications traffic reporting
        HotKey hotKeyErrorLatencyTest;          // Ctrl-Shift-Z  - Submits the log directory as a test entry
        HotKey hotKeyFeatureTest;               // Ctrl-Shift-X  - Shows the feature enablement window
        HotKey hotKeyWriteSk;                   // Ctrl-Shift-W  - Shows Write SK screen
        HotKey hotKeyReflashAPM;                // Ctrl-Shift-R  - Shows the hidden hot key list on the reflash screen

        /// <summary>
        /// Sets up the tool's hot key monitoring
        /// </summary>
        public HotKeys()
        {
            // The main window must already exist, as each registration binds to
            // App.Instance.MainWindow.
            AssignHotKeys();                    
        }

        /// <summary>
        /// Assigns the tool's hot keys to specific key sequences
        /// </summary>
        void AssignHotKeys()
        {
            hotKeyLogLatencyTest = AssignHotKey(this.hotKeyLogLatencyTest, ModifierKeys.Control | ModifierKeys.Shift, Key.C, HotKeyTestCommLog);
            hotKeyErrorLatencyTest = AssignHotKey(this.hotKeyErrorLatencyTest, ModifierKeys.Control | ModifierKeys.Shift, Key.Z, HotKeyErrorLatencyTest);
            hotKeyFeatureTest = AssignHotKey(this.hotKeyFeatureTest, ModifierKeys.Control | ModifierKeys.Shift, Key.X, HotKeyFeatureTest);
            hotKeyWriteSk = AssignHotKey(this.hotKeyWriteSk, ModifierKeys.Control | ModifierKeys.Shift, Key.W, HotKeyWriteSk);
            hotKeyReflashAPM = AssignHotKey(this.hotKeyReflashAPM, ModifierKeys.Control | ModifierKeys.Shift, Key.R, HotKeyReflashAPM);
        }

        /// <summary>
        /// Assigns hot key sequence
        /// </summary>
        /// <param name="hk">Controller/register of the hot key sequence registration</param>
        /// <param name="m">Modifier hot key - usually control plus optional others like alt etc...</param>
        /// <param name="k">Key for the hot key sequence</param>
        /// <param name="a">Action to take if the hot key sequence is pressed</param>
        /// <returns>New tool hot key object set up with the arguments supplied</returns>
        HotKey AssignHotKey(HotKey hk, ModifierKeys m, Key k, Action<HotKey> a)
        {
            // An existing registration is returned unchanged, so calling this again does not
            // register twice.
            if (hk == null)
            {
                try
                {                    
                    // HotKey is lived on until the class is eliminated
                    hk = new HotKey(m, k, App.Instance.MainWindow);
                    hk.HotKeyPressed += a;;
                }
                catch (Exception ex)
                {
                    // A failed registration is logged and null is returned, leaving that field
                    // null.
                    App.Log.ErrorException("Error with registering hot key " + k.ToString() + " with modifier " + m.ToString(), ex);
                }
            }
            return hk;
        }

        /// <summary>
        /// Unregisters the hot keys so they are not picked up by anyone else
        /// </summary>
        public void UnregisterHotKeys()
        {
            // Only the first key is checked; if a later one failed to register its field is null,
            // Dispose throws, and the catch skips every key after it.
            if (hotKeyLogLatencyTest != null)       // If they are registered
            {
                try
                {
                    hotKeyLogLatencyTest.HotKeyPressed -= HotKeyTestCommLog;
                    hotKeyLogLatencyTest.Dispose();

                    hotKeyErrorLatencyTest.HotKeyPressed -= HotKeyErrorLatencyTest;
                    hotKeyErrorLatencyTest.Dispose();

                    // Releasing each key both unhooks its handler and frees the key combination
                    // for other applications.
                    if (hotKeyFeatureTest != null)
                    {
                        hotKeyFeatureTest.HotKeyPressed -= HotKeyFeatureTest;
                        hotKeyFeatureTest.Dispose();
                    }

                    hotKeyWriteSk.HotKeyPressed -= HotKeyWriteSk;
                    hotKeyWriteSk.Dispose();

                    hotKeyReflashAPM.HotKeyPressed -= HotKeyReflashAPM;
                    hotKeyReflashAPM.Dispose();

                }
                catch(Exception ex)
                {
                    App.Log.ErrorException("Exception while unregistering tool hot keys", ex);
                }
            }
        }

        /// <summary>
        /// Toggles the communications latency logging hot key functionality
        /// </summary>
        /// <param name="h"></param>
        private void HotKeyTestCommLog(HotKey h)
        {
            // Toggles comm logging, so each press flips the state.
            if (App.Instance.CommLogEnabled)
            {
                App.Instance.StopCommLog();
            }
            else
            {
                App.Instance.StartCommLog();
            }
        }

        /// <summary>
        /// Submits the log directory as a test entry and reports it to the user
        /// </summary>
        /// <param name="h"></param>
        private void HotKeyErrorLatencyTest(HotKey h)
        {
            SubmitDebug.DoSubmitLogDir("Diagnostic_Tool", Properties.Resources.AppTitle + " Test Entry");

            MessageBox.Show("NOTE: Log Submitted ", Properties.Resources.AppTitle);

        }

        /// <summary>
        /// Allows for the on-the-fly enablement of hidden features
        /// </summary>
        /// <param name="h"></param>
        private void HotKeyFeatureTest(HotKey h)
        {
            // Create it and display it
            if(App.Instance.FeatureEnablementWindow == null)
            {
                App.Instance.FeatureEnablementWindow = new FeatureEnablementWindow();
            }

            App.Instance.FeatureEnablementWindow.Show();
        }

        /// <summary>
        /// Launches the WriteSK screen when no vehicle is connected
        /// </summary>
        /// <param name="h"></param>
        private void HotKeyWriteSk(HotKey h)
        {
            App.Log.Debug("HotKeyWriteSk entry");

            // The screen opens only when no vehicle is connected; otherwise the press is just
            // logged.
            if (App.Instance.Vehicle == null)
            {
                MainWindow mw = (MainWindow)App.Current.MainWindow;
                mw.mainFrame.Content = App.Instance.ScreenManager.WriteSK_Screen;
                App.Instance.ScreenManager.WriteSK_Screen.StartScreen();
            }
            else
            {
                App.Log.Debug("HotKeyWriteSk - Vehicle is not null so this shouldn't execute - no hot key launch of the screen");

            }
        }

        /// <summary>
        /// Shows the hidden hot key list if the reflash screen is currently displayed
        /// </summary>
        /// <param name="h"></param>
        private void HotKeyReflashAPM(HotKey h)
        {
            App.Log.Debug("HotKeyReflashAPM entry");

            MainWindow mw = (MainWindow)App.Current.MainWindow;
            // Reference comparison: the list shows only if the frame holds the exact
            // Reflash_Screen instance.
            if (mw.mainFrame.Content == App.Instance.ScreenManager.Reflash_Screen)
            {
                App.Instance.ScreenManager.Reflash_Screen.secretHotKeyList.Visibility = Visibility.Visible;
            }
            else
            {
                App.Log.Debug("HotKeyWriteSk - Vehicle is not null so this shouldn't execute - no hot key launch of the screen");
            }
        }
    }
}
