using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using NLog;
using NLog.Config;
using NLog.Targets;
using PRIVIVAN.Data;
using PRIVIVANVehicle;
using Diagnostic_Tool.Utilities;

namespace Diagnostic_Tool
{
    using PRIVIVAN.Tool;

    /// <summary>
    /// The application: sets up logging, settings, licence, feature lock, database, tool and the
    /// main window, then starts the engine selection screen.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Result of the internet/proxy probe (InternetState.CheckInternetState).
        /// </summary>
        public enum InternetCheckerState
        {
            NotConnected,
            Connected,
            NeedCredentials,
            ProxyCredentialsOk
        }

        /// <summary>
        /// Folder of the locally installed guided-diagnostics content; the Settings screen offers the
        /// GD location choice only when it exists.
        /// </summary>
        public static readonly string HARNESS_LOCATION_NDS = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Diagnostic_Tool", "NDS");

        public static App Instance { get; private set; }

        public static Logger Log { get; private set; } = LogManager.GetLogger("Diagnostic_Tool");

        public ScreenManager ScreenManager { get; private set; }

        /// <summary>The engine chosen on the engine selection screen; null when none is chosen.</summary>
        public Vehicle Vehicle { get; set; }

        public PRIVIVANTool Tool { get; private set; }

        public IDataLayer DataLayerObj { get; private set; }

        public int AccessLevel { get; private set; }

        public string UserDataPath { get; private set; }

        public InternetCheckerState ConnectedToInternet { get; private set; }

        public FeatureLock FeatureLock { get; internal set; }

        public FeatureEnablementWindow FeatureEnablementWindow { get; set; }

        public LicenseSettings LicenseSettings { get; private set; }

        public ServerInfo server { get; private set; }

        /// <summary>"MODULE" when started as a plug-in module host (command line argument MODULE), else "NORMAL".</summary>
        public string AppRunMode { get; private set; }

        public bool CommLogEnabled
        {
            get { return Tool != null && Tool.CommLogEnabled; }
        }

        private HotKeys hotKeys;
        private WebServer gdWebServer;
        private HtmlInteropClass gdWebInterop;

        public App()
        {
            Instance = this;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (!WpfSingleInstanceByEventWaitHandle.WpfSingleInstance.Make("Diagnostic_Tool"))
            {
                return;
            }

            // settings and the user data folder come first: the log file lives there
            UserDataPath = Diagnostic_Tool.Properties.Settings.Default.UserDataFolder;
            if (string.IsNullOrEmpty(UserDataPath))
            {
                UserDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Diagnostic_Tool");
            }
            Directory.CreateDirectory(UserDataPath);

            SetUpLogging(Path.Combine(UserDataPath, "Logs"));
            Log.Debug("Diagnostic_Tool starting, version " + Assembly.GetExecutingAssembly().GetName().Version);

            string language = Diagnostic_Tool.Properties.Settings.Default.Language;
            if (!string.IsNullOrEmpty(language))
            {
                try
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
                }
                catch (CultureNotFoundException ex)
                {
                    Log.DebugException("Unknown language setting " + language, ex);
                }
            }

            AppRunMode = Array.Exists(e.Args, a => a.Equals("MODULE", StringComparison.OrdinalIgnoreCase)) ? "MODULE" : "NORMAL";

            // licence: no licence can be had, so the access level is the unlicensed level 1
            LicenseSettings = LicenseSettings.Load();
            AccessLevel = LicenseSettings.AccessLevel;
            server = new ServerInfo(LicenseSettings);

            FeatureLock = FeatureLock.LoadFromFile(Path.Combine(UserDataPath, "features.dat"));

            DataLayerObj = OpenDatabase();

            Tool = new PRIVIVANTool(Log);

            ConnectedToInternet = InternetCheckerState.NotConnected;
            ThreadPool.QueueUserWorkItem(delegate { CheckInternet(); });

            ScreenManager = new ScreenManager();

            MainWindow window = new MainWindow();
            MainWindow = window;
            window.Show();
            window.StartTool();

            hotKeys = new HotKeys();

            if (SystemInfoStore.Read()["ServerMode"].Contains("NET"))
            {
                StartGDWebServer();
            }

            window.MainContentPresenter.Content = ScreenManager.Engine_Selection_Screen;
            ScreenManager.Engine_Selection_Screen.StartScreen();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (hotKeys != null)
            {
                hotKeys.UnregisterHotKeys();
            }
            StopGDWebServer();
            if (Vehicle != null)
            {
                Vehicle.Dispose();
                Vehicle = null;
            }
            if (Tool != null)
            {
                Tool.Stop();
            }
            Log.Debug("Diagnostic_Tool exiting");
            LogManager.Flush();
            base.OnExit(e);
        }

        /// <summary>
        /// NLog with a file target named "logfile"; SubmitDebug packs the folder it writes to.
        /// </summary>
        private static void SetUpLogging(string logFolder)
        {
            LoggingConfiguration config = new LoggingConfiguration();
            FileTarget logfile = new FileTarget("logfile")
            {
                FileName = Path.Combine(logFolder, "Diagnostic_Tool_${shortdate}.log"),
                Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=ToString}"
            };
            config.AddTarget(logfile);
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, logfile);
            LogManager.Configuration = config;
        }

        /// <summary>
        /// Opens the database named in the settings, creating it from the shipped schema when the
        /// file does not exist.
        /// </summary>
        private IDataLayer OpenDatabase()
        {
            string dbPath = Diagnostic_Tool.Properties.Settings.Default.DatabasePath;
            if (!Path.IsPathRooted(dbPath))
            {
                dbPath = Path.Combine(UserDataPath, dbPath);
            }

            if (!File.Exists(dbPath))
            {
                Log.Debug("Creating database " + dbPath + " from the schema");
                string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql"));
                SQLiteConnection.CreateFile(dbPath);
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;"))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(schema, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }

            return DataLayer.Create<Brivetia_EFI_DataLayer_DB3>(Log, "Data Source=" + dbPath + ";Version=3;",
                Diagnostic_Tool.Properties.Resources.ResourceManager,
                Diagnostic_Tool.Properties.Settings.Default.Language,
                Diagnostic_Tool.Properties.Settings.Default.Unit_System);
        }

        /// <summary>
        /// Works out the internet state (off the UI thread); once connected, queued data archives
        /// are uploaded and the update server is asked for a newer release.
        /// </summary>
        private void CheckInternet()
        {
            ConnectedToInternet = InternetState.CheckInternetState();
            Log.Debug("Internet state: " + ConnectedToInternet);
            if (ConnectedToInternet == InternetCheckerState.Connected || ConnectedToInternet == InternetCheckerState.ProxyCredentialsOk)
            {
                new UploadArchives(r => Log.Debug("Archives uploaded: " + r.result), (ex, msg) => Log.Debug("Archive upload failed: " + msg)).DoUploadArchives();
                CheckForAppUpdate();
            }
        }

        /// <summary>
        /// Release record the update server answers: the newest version, where to get it and whether
        /// it must be bought.
        /// </summary>
        public class AppUpdateResponseType
        {
            public string result { get; set; }
            public string version { get; set; }
            public string url { get; set; }
            public string message { get; set; }
            public bool availableforpurchase { get; set; }
        }

        /// <summary>
        /// Asks the update server (the "UpdateUrl" server address) for the newest release and offers
        /// it in the CheckForUpdateWindow when it is newer than this program.
        /// </summary>
        private void CheckForAppUpdate()
        {
            try
            {
                string url = ((IDictionary<string, string>)ServerSettings.Dict())["UpdateUrl"];
                Version current = Assembly.GetExecutingAssembly().GetName().Version;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "?app_type=" + Uri.EscapeDataString(ServerSettings.DefaultAppType()) + "&version=" + current);
                if (ConnectedToInternet == InternetCheckerState.ProxyCredentialsOk)
                {
                    request.Proxy = WebRequest.DefaultWebProxy;
                }
                request.Timeout = 10000;
                AppUpdateResponseType r;
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    r = Newtonsoft.Json.JsonConvert.DeserializeObject<AppUpdateResponseType>(reader.ReadToEnd());
                }
                if (r == null || !"OK".Equals(r.result) || !Version.TryParse(r.version, out Version latest) || latest <= current)
                {
                    Log.Debug("No newer release: " + (r != null ? r.version : ""));
                    return;
                }
                bool alreadyDownloaded = File.Exists(ExtensionMethods.GetDownloadsPath() + Assembly.GetEntryAssembly().GetName().Name + "_V" + r.version + ".exe");
                Dispatcher.BeginInvoke(new Action(() => new CheckForUpdateWindow(r.version, r.url, r.message, r.availableforpurchase, alreadyDownloaded).Show()));
            }
            catch (Exception ex)
            {
                Log.DebugException("Update check failed", ex);
            }
        }

        /// <summary>Switches communications-traffic logging on.</summary>
        public void StartCommLog()
        {
            Tool.CommLogEnabled = true;
            Log.Debug("Communications traffic logging started");
            ((MainWindow)MainWindow).ShowStatusMessage(Diagnostic_Tool.Properties.Resources.AppCommunicationsStarted, 4, false);
        }

        /// <summary>Switches communications-traffic logging off.</summary>
        public void StopCommLog()
        {
            Tool.CommLogEnabled = false;
            Log.Debug("Communications traffic logging stopped");
            ((MainWindow)MainWindow).ShowStatusMessage(Diagnostic_Tool.Properties.Resources.AppCommunicationsStopped, 4, false);
        }

        /// <summary>
        /// Starts the local guided-diagnostics web server: a GD page served over the network reaches
        /// the tool through it (?cmd=…) the same way an embedded page does through HtmlInteropClass.
        /// </summary>
        public void StartGDWebServer()
        {
            if (gdWebServer != null)
            {
                return;
            }
            try
            {
                gdWebInterop = new HtmlInteropClass(null, Diagnostic_Tool.Properties.Settings.Default.GDWebServerPrefix);
                gdWebServer = new WebServer(GDWebServerResponse, Diagnostic_Tool.Properties.Settings.Default.GDWebServerPrefix)
                {
                    ContentFolder = HARNESS_LOCATION_NDS
                };
                gdWebServer.Run();
                Log.Debug("GD web server started");
            }
            catch (Exception ex)
            {
                Log.ErrorException("Cannot start the GD web server", ex);
                gdWebServer = null;
            }
        }

        public void StopGDWebServer()
        {
            if (gdWebServer != null)
            {
                gdWebServer.Stop();
                gdWebServer = null;
                Log.Debug("GD web server stopped");
            }
        }

        /// <summary>
        /// Answers a ?cmd=… request of the local GD web server (on a listener thread); a request without cmd
        /// is not a command: null leaves it to the server, which answers with the file from the GD content.
        /// </summary>
        private string GDWebServerResponse(HttpListenerRequest request)
        {
            string cmd = request.QueryString["cmd"];
            if (cmd == null)
            {
                return null;
            }
            int.TryParse(request.QueryString["requestid"], out int requestId);
            string tag = request.QueryString["tag"] ?? "";
            if (Vehicle == null && cmd != "getDeviceCommStatus" && cmd != "log")
            {
                return ErrorCodes.NOT_AVAILABLE;
            }
            switch (cmd)
            {
                case "getDeviceCommStatus":
                    return gdWebInterop.getDeviceCommStatus().ToString(CultureInfo.InvariantCulture);
                case "getVehicleCommStatus":
                    return gdWebInterop.getVehicleCommStatus().ToString(CultureInfo.InvariantCulture);
                case "getTroubleCodeStatus":
                    gdWebInterop.getTroubleCodeStatus(request.QueryString["pcode"] ?? "", request.QueryString["status"] ?? "");
                    return gdWebInterop.getTroubleCodeStatusResponseValue();
                case "clearTroubleCodes":
                    gdWebInterop.clearTroubleCodes();
                    return gdWebInterop.getClearTroubleCodesResponseValue();
                case "startGetDataItem":
                    return gdWebInterop.startGetDataItem(requestId, tag);
                case "stopGetDataItem":
                    return gdWebInterop.stopGetDataItem(requestId, tag);
                case "getDataItemValue":
                    // it reads the main window, which only the UI thread may touch
                    return Dispatcher.Invoke(() => gdWebInterop.getDataItemValue(requestId, tag));
                case "log":
                    gdWebInterop.log(request.QueryString["msg"] ?? "");
                    return ErrorCodes.SUCCESS;
                default:
                    return ErrorCodes.NOT_AVAILABLE;
            }
        }

        /// <summary>Serial number of the main board (WMI); empty when it cannot be read.</summary>
        public static string GetMotherboardID()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject board in searcher.Get())
                    {
                        object serial = board["SerialNumber"];
                        if (serial != null)
                        {
                            return serial.ToString().Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.DebugException("Cannot read the motherboard id", ex);
            }
            return "";
        }
    }
}
