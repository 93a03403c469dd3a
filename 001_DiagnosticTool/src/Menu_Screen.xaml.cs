//
// The main menu shown once an engine has been selected; its buttons open the main screens.
//

using System;
using System.Windows;
using Diagnostic_Tool.Screens;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Interaction logic for Menu_Screen.xaml
    /// </summary>
    public partial class Menu_Screen : Base_Screen
    {
        public Menu_Screen()
        {
            InitializeComponent();

            // The screens are read through the ScreenManager only when their button is pressed,
            // so building the menu does not create them.
            AddMenuButton(Properties.Resources.TroubleCodes, Properties.Resources.TroubleCodesToolTip, () => App.Instance.ScreenManager.Trouble_Codes_Screen);
            AddMenuButton(Properties.Resources.LiveData, Properties.Resources.LiveDataToolTip, () => App.Instance.ScreenManager.Data_Sets_Screen);
            AddMenuButton(Properties.Resources.DataArchives, Properties.Resources.DataArchivesToolTip, () => App.Instance.ScreenManager.Data_Archives_Screen);
            AddMenuButton(Properties.Resources.ReadData, Properties.Resources.ReadDataToolTip, () => App.Instance.ScreenManager.Read_Data_Screen);
            AddMenuButton(Properties.Resources.Procedures, Properties.Resources.ProceduresToolTip, () => App.Instance.ScreenManager.GD_Charts_List_Screen);
            AddMenuButton(Properties.Resources.Reports, Properties.Resources.ReportsToolTip, () => App.Instance.ScreenManager.Reports_Screen);
            AddMenuButton(Properties.Resources.Manual, Properties.Resources.ManualToolTip, () => App.Instance.ScreenManager.Manual_Screen);
            AddMenuButton(Properties.Resources.ResetECU, Properties.Resources.ResetECUToolTip, () => App.Instance.ScreenManager.Reset_ECU_Screen);
            AddMenuButton(Properties.Resources.UpdateECU, Properties.Resources.UpdateECUToolTip, () => App.Instance.ScreenManager.Update_ECU_Screen);
            AddMenuButton(Properties.Resources.Reflash, Properties.Resources.ReflashToolTip, () => App.Instance.ScreenManager.Reflash_Screen);
            AddMenuButton(Properties.Resources.ReplaceECU, Properties.Resources.ReplaceECUToolTip, () => App.Instance.ScreenManager.Replace_ECU_Screen);
            AddMenuButton(Properties.Resources.UpdateDevice, Properties.Resources.UpdateDeviceToolTip, () => App.Instance.ScreenManager.Update_Device_Screen);
            AddMenuButton(Properties.Resources.Settings, Properties.Resources.SettingsToolTip, () => App.Instance.ScreenManager.Settings_Screen);
            AddMenuButton(Properties.Resources.Tests, Properties.Resources.TestsToolTip, () => App.Instance.ScreenManager.Test_Selection_Screen);
            AddMenuButton(Properties.Resources.WriteData, Properties.Resources.WriteDataToolTip, () => App.Instance.ScreenManager.Write_Data_Screen);
            // Engine selection disposes the vehicle when it starts, which gives the adapter back.
            AddMenuButton(Properties.Resources.SelectDifferentEngine, null, () => App.Instance.ScreenManager.Engine_Selection_Screen);
            AddMenuButton(Properties.Resources.Modules, Properties.Resources.Modules, () => App.Instance.ScreenManager.Module_Selection_Screen);
        }

        /// <summary>
        /// Shows the selected vehicle above the menu.
        /// </summary>
        public override void StartScreen()
        {
            App.Log.Debug("Menu_Screen.StartScreen");
            // In MODULE run mode the module selection takes the menu's place.
            if (App.Instance.AppRunMode.Equals("MODULE"))
            {
                OpenScreen(App.Instance.ScreenManager.Module_Selection_Screen);
                return;
            }
            vehicleSelected.Description = App.Instance.Vehicle == null ? "" : App.Instance.Vehicle.Description;
        }

        private void AddMenuButton(string text, string toolTip, Func<Base_Screen> screen)
        {
            MainMenuButton mb = new MainMenuButton();
            mb.textBlock.Text = text;
            mb.button.ToolTip = toolTip;
            mb.button.Click += (sender, e) => OpenScreen(screen());
            pnlMenu.Children.Add(mb);
        }

        /// <summary>
        /// Stops what the other screens run, shows the chosen screen and starts it.
        /// </summary>
        private void OpenScreen(Base_Screen screen)
        {
            App.Instance.ScreenManager.ScreenChanged();
            ((MainWindow)Application.Current.MainWindow).MainContentPresenter.Content = screen;
            screen.StartScreen();
        }
    }
}
