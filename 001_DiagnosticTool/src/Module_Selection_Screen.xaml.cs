//
// Screen which lists the plug-in modules of the modules folder that the access level allows; choosing
// one runs it on the Module_Screen. In "MODULE" run mode it takes the main menu's place.
//

using System;
using System.IO;
using System.Windows;
using Diagnostic_Tool.Screens;
using PRIVIVANModuleContract;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Module_Selection_Screen.xaml
    /// </summary>
    public partial class Module_Selection_Screen : Base_Screen
    {
        public Module_Selection_Screen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Finds the modules again (setting ModulesFolder, beside the program when relative) and lists one row each.
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("Module_Selection_Screen.StartScreen");

            // Without the menu (MODULE run mode) back leads to the engine selection
            if (App.Instance.AppRunMode.Equals("MODULE"))
                App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Engine_Selection_Screen;
            else
                App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;
            vehicleSelected.Description = App.Instance.Vehicle == null ? "" : App.Instance.Vehicle.Description;

            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Properties.Settings.Default.ModulesFolder);
            lbModules.Items.Clear();
            foreach (IDSAModule module in ModuleHost.FindModules(folder, App.Instance.AccessLevel, App.Log))
            {
                string name = string.IsNullOrEmpty(module.ModuleTranslatedName) ? module.ModuleName : module.ModuleTranslatedName;
                lbModules.Items.Add(new ModulesListBoxItem
                {
                    ModuleName = Path.GetFileName(module.GetType().Assembly.Location),
                    Description = name + "   " + Properties.Resources.ModuleVersion + " " + module.ModuleVersion + "   " + module.ModuleDescription,
                    Tag = module
                });
            }
            txtNoModules.Visibility = lbModules.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void lbModules_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ModulesListBoxItem item = lbModules.SelectedItem as ModulesListBoxItem;
            if (item == null)
            {
                return;
            }
            // Cleared so the same module can be chosen again after coming back.
            lbModules.SelectedItem = null;
            App.Instance.ScreenManager.Module_Screen.Module = (IDSAModule)item.Tag;
            App.Instance.ScreenManager.ScreenChanged();
            ((MainWindow)Application.Current.MainWindow).MainContentPresenter.Content = App.Instance.ScreenManager.Module_Screen;
            App.Instance.ScreenManager.Module_Screen.StartScreen();
        }
    }
}
