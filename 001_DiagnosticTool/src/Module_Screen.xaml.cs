//
// Screen which runs the plug-in module chosen on the Module_Selection_Screen for the selected vehicle
// (ModuleHost) and lists the messages the module gives the application.
//

using System;
using System.Threading;
using System.Windows;
using Diagnostic_Tool.Screens;
using PRIVIVANModuleContract;
using PRIVIVANVehicle;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Module_Screen.xaml
    /// </summary>
    public partial class Module_Screen : Base_Screen
    {
        private ModuleHost host;

        public Module_Screen()
        {
            InitializeComponent();
        }

        /// <summary>The module to run, chosen on the module selection screen.</summary>
        public IDSAModule Module { get; set; }

        /// <summary>
        /// Starts the module (off the UI thread: it talks to the vehicle at once). Runs again when Settings
        /// goes back here in MODULE run mode; each way here runs ScreenManager.ScreenChanged first, which
        /// stops the module started before.
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("Module_Screen.StartScreen");
            App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Module_Selection_Screen;
            // Without the menu (MODULE run mode) the settings are reached from here
            btnSettings.Visibility = App.Instance.AppRunMode.Equals("MODULE") ? Visibility.Visible : Visibility.Collapsed;

            Vehicle vehicle = App.Instance.Vehicle;
            vehicleSelected.Description = vehicle == null ? "" : vehicle.Description;
            lbMessages.Items.Clear();
            if (Module == null || vehicle == null)
            {
                title.Description = Properties.Resources.ModuleNotFound;
                return;
            }
            title.Description = string.IsNullOrEmpty(Module.ModuleTranslatedName) ? Module.ModuleName : Module.ModuleTranslatedName;

            ModuleHost started = new ModuleHost(Module, vehicle, App.Instance.Tool, App.Instance.DataLayerObj, App.Instance.AccessLevel, App.Log);
            host = started;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    started.Start(ApplicationMessage, GoBack, FormatDisplayText);
                }
                catch (Exception ex)
                {
                    App.Log.ErrorException("Module " + Module.ModuleName + " failed to start", ex);
                    ApplicationMessage(Module, ex.Message);
                }
            });
        }

        /// <summary>Stops the running module (ScreenManager.ScreenChanged, on every change of screen).</summary>
        public void StopScreen()
        {
            if (host != null)
            {
                host.Stop();
                host = null;
            }
        }

        /// <summary>A message of the module to the application: listed on this screen.</summary>
        private string ApplicationMessage(IDSAModule module, string message)
        {
            App.Log.Debug(module.ModuleName + " message: " + message);
            Dispatcher.BeginInvoke(new Action(() => lbMessages.Items.Add(message)));
            return PRIVIVANVehicle.ErrorCodes.SUCCESS;
        }

        /// <summary>The module asks to leave: back to the module selection.</summary>
        private void GoBack()
        {
            Dispatcher.BeginInvoke(new Action(() => App.Instance.ScreenManager.GoBack()));
        }

        /// <summary>The program's text for a resource name, the name itself when the program has none.</summary>
        private static string FormatDisplayText(string s)
        {
            return string.IsNullOrEmpty(s) ? s : Properties.Resources.ResourceManager.GetString(s) ?? s;
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            App.Instance.ScreenManager.ScreenChanged();
            ((MainWindow)Application.Current.MainWindow).MainContentPresenter.Content = App.Instance.ScreenManager.Settings_Screen;
            App.Instance.ScreenManager.Settings_Screen.StartScreen();
        }
    }
}
