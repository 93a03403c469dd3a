using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Diagnostic_Tool
{
    using PRIVIVAN.Tool;

    /// <summary>
    /// The main window: one content host for the current screen, a status message line and the
    /// device/vehicle indicators.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly DispatcherTimer statusTimer = new DispatcherTimer();

        public MainWindow()
        {
            InitializeComponent();
            Title = Diagnostic_Tool.Properties.Resources.AppTitle;

            statusTimer.Tick += (s, e) =>
            {
                statusTimer.Stop();
                ShowStatusMessage("");
            };

            App.Instance.Tool.ConnectionStateChanged += state => Dispatcher.BeginInvoke(new Action(() => ShowDeviceState(state)));
            App.Instance.Tool.TrafficConnectionStateChanged += state => Dispatcher.BeginInvoke(new Action(() => ShowTrafficState(state)));
        }

        // Every caller's name for the content host is this one ContentControl.
        public ContentControl MainContent { get { return MainContentPresenter; } }
        public ContentControl ContentPanel { get { return MainContentPresenter; } }
        public ContentControl Content_Display { get { return MainContentPresenter; } }
        public ContentControl MainContentControl { get { return MainContentPresenter; } }
        public ContentControl MainScreen { get { return MainContentPresenter; } }
        public ContentControl mainFrame { get { return MainContentPresenter; } }
        public ContentControl pgMain { get { return MainContentPresenter; } }
        public ContentControl ScreenContainer { get { return MainContentPresenter; } }

        /// <summary>Last bus-traffic state the tool reported.</summary>
        public PRIVIVANTool.TrafficConnectionStateChange TrafficConnectionState { get; private set; }

        /// <summary>Shows a status message until it is replaced; "" hides the line.</summary>
        public void ShowStatusMessage(string msg)
        {
            statusTimer.Stop();
            txtStatusMessage.Text = msg ?? "";
            StatusBar.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Shows a status message for <paramref name="seconds"/> seconds; a sticky message stays
        /// until it is replaced.
        /// </summary>
        public void ShowStatusMessage(string msg, int seconds, bool sticky)
        {
            ShowStatusMessage(msg);
            if (!sticky && seconds > 0 && !string.IsNullOrEmpty(msg))
            {
                statusTimer.Interval = TimeSpan.FromSeconds(seconds);
                statusTimer.Start();
            }
        }

        /// <summary>
        /// A new vehicle has been chosen (App.Instance.Vehicle): show it in the header.
        /// </summary>
        public void NewVehicleConnected()
        {
            PRIVIVANVehicle.Vehicle vehicle = App.Instance.Vehicle;
            if (vehicle == null)
            {
                txtVehicle.Text = "";
                txtECUState.Text = "";
                return;
            }
            App.Log.Debug("MainWindow.NewVehicleConnected: " + vehicle.Description);
            txtVehicle.Text = vehicle.Description;
            txtECUState.Text = vehicle.State == PRIVIVANVehicle.Vehicle.VehicleState.Connected
                ? Diagnostic_Tool.Properties.Resources.ECMDetected
                : Diagnostic_Tool.Properties.Resources.ECMNotDetected;
        }

        /// <summary>
        /// (Re)starts the adapter connection with the device type chosen in the settings.
        /// </summary>
        public void StartTool()
        {
            PRIVIVANTool tool = App.Instance.Tool;
            tool.Stop();
            tool.Start((string)Diagnostic_Tool.Properties.Settings.Default["Request_Interface"],
                       (string)Diagnostic_Tool.Properties.Settings.Default["Bluetooth_Device_Address"]);
            ShowDeviceState(tool.DeviceConnectionState);
            ShowTrafficState(tool.TrafficConnectionState);
        }

        private void ShowDeviceState(PRIVIVANTool.ConnectionStateChange state)
        {
            bool connected = state == PRIVIVANTool.ConnectionStateChange.CONNECTED;
            ledDevice.Fill = connected ? Brushes.LimeGreen : Brushes.Red;
            txtDeviceState.Text = connected ? Diagnostic_Tool.Properties.Resources.DeviceConnected : Diagnostic_Tool.Properties.Resources.DeviceDisconnected;
        }

        private void ShowTrafficState(PRIVIVANTool.TrafficConnectionStateChange state)
        {
            TrafficConnectionState = state;
            ledTraffic.Fill = state == PRIVIVANTool.TrafficConnectionStateChange.Disconnected ? Brushes.Gray : Brushes.LimeGreen;
        }
    }
}
