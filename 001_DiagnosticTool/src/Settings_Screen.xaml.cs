
using Diagnostic_Tool;
using Diagnostic_Tool.Controls;
using InTheHand.Net.Sockets;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;


namespace Diagnostic_Tool {
    /// <summary>
    /// Settings_Screen
    /// </summary>
    public partial class Settings_Screen : Diagnostic_Tool.Screens.Base_Screen {
        
        
        
        private string curDeviceType = "";
        
        public Settings_Screen()
        {
            this.InitializeComponent();
        }

        public override void StartScreen()
        {
            App.Log.Debug("Settings_Screen: StartScreen");

            // Set back screen
            if (App.Instance.AppRunMode.Equals("MODULE"))
                App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Module_Screen;
            else
                App.Instance.ScreenManager.Back_Screen = App.Instance.ScreenManager.Menu_Screen;

            // Set current language
            string current = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
            foreach (ListBoxItem li in cmbLanguage.Items)
            {
                if (li.Tag.Equals(current.ToLower()))
                    cmbLanguage.SelectedItem = li;
            }

            // Set current units
            string curUnits = "";
            try
            {
                curUnits = Properties.Settings.Default["Unit_System"].ToString().ToLower();
            }
            catch
            {
            }

            foreach (ListBoxItem li2 in cmbUnits.Items)
            {
                if (li2.Tag.ToString().ToLower().Equals(curUnits))
                    cmbUnits.SelectedItem = li2;
            }

            // Build device list
            if (App.Instance.AccessLevel > 1)
            {
                this.pnlDeviceType.Visibility = Visibility.Visible;

                string curType = "";

                cmbDeviceType.Items.Clear();

                try
                {
                    curType = Properties.Settings.Default["Request_Interface"].ToString();
                    if (curType.Equals("BLUETOOTH"))
                    {
                        string curAddr = Properties.Settings.Default["Bluetooth_Device_Address"].ToString().ToUpper();
                        ListBoxItem li3 = new ListBoxItem();
                        li3.Content = "Bluetooth (" + curAddr + ")";
                        li3.Tag = curAddr;
                        cmbDeviceType.Items.Add(li3);
                        cmbDeviceType.SelectedItem = li3;
                    }
                    else
                    {
                        ListBoxItem li4 = new ListBoxItem();
                        li4.Content = "Net";
                        li4.Tag = "NET";
                        cmbDeviceType.Items.Add(li4);

                        foreach (ListBoxItem li5 in cmbDeviceType.Items)
                        {
                            if (li5.Tag.ToString().ToLower().Equals(curType.ToLower()))
                                cmbDeviceType.SelectedItem = li5;
                        }
                    }
                } catch
                {
                }

                if (Directory.Exists(App.HARNESS_LOCATION_NDS))
                {
                    this.pnlGDLocation.Visibility = System.Windows.Visibility.Visible;
                    try
                    {
                        if (SystemInfoStore.Read()["ServerMode"].Contains("NET"))
                        {
                            cmbGDLocation.SelectedIndex = 1;
                        }
                        else
                        {
                            cmbGDLocation.SelectedIndex = 0;
                        }
                    }
                    catch { }
                }
            }

        }

        private void cmbLanguage_Click(object sender, SelectionChangedEventArgs e)
        {
            ListBoxItem li = (ListBoxItem)cmbLanguage.SelectedItem;
            Properties.Settings.Default["Language"] = li.Tag;
            Properties.Settings.Default.Save();
            e.Handled = true;
        }

        private void cmbUnits_Click(object sender, RoutedEventArgs e)
        {
            int i = cmbUnits.SelectedIndex;
            ListBoxItem li = (ListBoxItem)cmbUnits.Items.GetItemAt(i);

            Properties.Settings.Default["Unit_System"] = li.Tag;
            Properties.Settings.Default.Save();

            App.Instance.DataLayerObj.Units = li.Tag.ToString();
            e.Handled = true;
        }

        private void cmbGDLocation_Click(object sender, RoutedEventArgs e)
        {
            int i = cmbGDLocation.SelectedIndex;
            ListBoxItem li = (ListBoxItem)cmbGDLocation.Items.GetItemAt(i);
            Dictionary<string, string> info = SystemInfoStore.Read();


            if (li.Tag.ToString().Contains("NET"))
            {
                info["BtdeviceID"] = "NET";
                info["_btDeviceOptions"] = "NET";

                info["ServerMode"] = "NET";
                info["_serverModeOptions"] = "NET";

                App.Instance.StartGDWebServer();
            }
            else
            {
                App.Instance.StopGDWebServer();

                info["BtdeviceID"] = "Legacy";
                info["_btDeviceOptions"] = "Legacy|NET";

                info["ServerMode"] = "LEGACY";
                info["_serverModeOptions"] = "LEGACY|NET";
            }
            SystemInfoStore.Write(info);
            e.Handled = true;
        }

        #region RVILocation Methods
        private void cmbDeviceType_DropDownOpened(object sender, EventArgs e)
        {
            string curType = "";

            cmbDeviceType.Items.Clear();
            try
            {
                curType = Properties.Settings.Default["Request_Interface"].ToString().ToLower();
                // A Bluetooth item's tag is its device address, so the configured address is matched.
                if (curType.Equals("bluetooth"))
                    curType = Properties.Settings.Default["Bluetooth_Device_Address"].ToString().ToLower();
                ListBoxItem li = new ListBoxItem();
                li.Content = "Net";
                li.Tag = "NET";
                cmbDeviceType.Items.Add(li);

                // Get bluetooth options.
                using BluetoothClient bc = new BluetoothClient();
                bc.InquiryLength = new TimeSpan(0, 0, 5);

                this.Cursor = System.Windows.Input.Cursors.Wait;
                BluetoothDeviceInfo[] devs = bc.DiscoverDevices();
                this.Cursor = System.Windows.Input.Cursors.Arrow;

                foreach (BluetoothDeviceInfo dev in devs)
                {
                    li = new ListBoxItem();
                    li.Content = dev.DeviceName;
                    li.Tag = dev.DeviceAddress;
                    cmbDeviceType.Items.Add(li);
                }

                foreach (ListBoxItem li2 in cmbDeviceType.Items)
                {
                    if (li2.Tag.ToString().ToLower().Equals(curType))
                    {
                        cmbDeviceType.SelectedItem = li2;
                        break;
                    }
                }
            } catch
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        private void cmbDeviceType_Click(object sender, RoutedEventArgs e)
        {
            int i = cmbDeviceType.SelectedIndex;
            if (i > -1)
            {
                ListBoxItem li = (ListBoxItem)cmbDeviceType.Items.GetItemAt(i);
                if (li.Tag.ToString().Length == 12)
                {
                    Properties.Settings.Default["Request_Interface"] = "BLUETOOTH";
                    Properties.Settings.Default["Bluetooth_Device_Address"] = li.Tag.ToString();
                }
                else
                {
                    Properties.Settings.Default["Request_Interface"] = li.Tag;
                    Properties.Settings.Default["Bluetooth_Device_Address"] = "";
                }
                Properties.Settings.Default.Save();

                Properties.Settings.Default.Reload();
                if (!curDeviceType.Equals(""))
                {
                    if (!curDeviceType.Equals(li.Tag.ToString()))
                    {
                        MainWindow parentWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
                        parentWindow.StartTool();
                    } 
                }
                curDeviceType = li.Tag.ToString();
            }

            e.Handled = true;
        }

        #endregion

        #region Registration Code

        private void btnRegistration_Click(object sender, RoutedEventArgs e)
        {
            App.Instance.MainWindow.Visibility = System.Windows.Visibility.Hidden;
            RegistrationWindow rw = new RegistrationWindow(false);
            rw.Show();


        }
        #endregion
        
        #region Menu Events
        
        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            // Go to the About_Screen
            MainWindow parentWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
            parentWindow.ScreenContainer.Content = App.Instance.ScreenManager.About_Screen;
            App.Instance.ScreenManager.About_Screen.StartScreen();
        }
        
        #endregion
    }
}

