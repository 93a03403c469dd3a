using System.Configuration;

namespace Diagnostic_Tool.Properties
{
    /// <summary>
    /// The user settings of the program (App.config, user scope: saved per user).
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>Folder of the user's data (logs, reports, archives, preferences); empty = Documents\Diagnostic_Tool</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserDataFolder
        {
            get { return (string)this["UserDataFolder"]; }
            set { this["UserDataFolder"] = value; }
        }

        /// <summary>Database file; a relative path is taken in the user data folder. Created from Schema.sql when absent</summary>
        [UserScopedSetting]
        [DefaultSettingValue("Diagnostic_Tool.db3")]
        public string DatabasePath
        {
            get { return (string)this["DatabasePath"]; }
            set { this["DatabasePath"] = value; }
        }

        /// <summary>UI culture name (e.g. en-US); empty = the system's</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Language
        {
            get { return (string)this["Language"]; }
            set { this["Language"] = value; }
        }

        /// <summary>Unit system of displayed values</summary>
        [UserScopedSetting]
        [DefaultSettingValue("Metric")]
        public string Unit_System
        {
            get { return (string)this["Unit_System"]; }
            set { this["Unit_System"] = value; }
        }

        /// <summary>Adapter connection: NET or BLUETOOTH</summary>
        [UserScopedSetting]
        [DefaultSettingValue("NET")]
        public string Request_Interface
        {
            get { return (string)this["Request_Interface"]; }
            set { this["Request_Interface"] = value; }
        }

        /// <summary>Address of the Bluetooth adapter (12 hex digits) or empty</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Bluetooth_Device_Address
        {
            get { return (string)this["Bluetooth_Device_Address"]; }
            set { this["Bluetooth_Device_Address"] = value; }
        }

        /// <summary>Id of the last engine chosen on the engine selection screen</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastVehicleId
        {
            get { return (string)this["LastVehicleId"]; }
            set { this["LastVehicleId"] = value; }
        }

        /// <summary>Proxy user name (encrypted or plain)</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ProxyUser
        {
            get { return (string)this["ProxyUser"]; }
            set { this["ProxyUser"] = value; }
        }

        /// <summary>Proxy password (encrypted or plain)</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ProxyPass
        {
            get { return (string)this["ProxyPass"]; }
            set { this["ProxyPass"] = value; }
        }

        /// <summary>Temperature unit of the histograms (celsius or fahrenheit)</summary>
        [UserScopedSetting]
        [DefaultSettingValue("celsius")]
        public string Temperature_Units
        {
            get { return (string)this["Temperature_Units"]; }
            set { this["Temperature_Units"] = value; }
        }

        /// <summary>Registration id given by the licence server</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RegistrationId
        {
            get { return (string)this["RegistrationId"]; }
            set { this["RegistrationId"] = value; }
        }

        /// <summary>Prefix the local guided-diagnostics web server listens on</summary>
        [UserScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:8080/gd/")]
        public string GDWebServerPrefix
        {
            get { return (string)this["GDWebServerPrefix"]; }
            set { this["GDWebServerPrefix"] = value; }
        }

        /// <summary>Folder the plug-in modules are loaded from (MEF catalog); a relative path is taken beside the program</summary>
        [UserScopedSetting]
        [DefaultSettingValue("Modules")]
        public string ModulesFolder
        {
            get { return (string)this["ModulesFolder"]; }
            set { this["ModulesFolder"] = value; }
        }
    }
}
