using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PRIVIVANVehicle;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Tokens of the reply strings the guided-diagnostics pages read (HtmlInteropClass).
    /// </summary>
    public static class ErrorCodes
    {
        public const string SUCCESS = "SUCCESS";
        public const string NOT_AVAILABLE = "NOT_AVAILABLE";
        public const string TAG = "|TAG|";
        public const string UNITS = "|UNITS|";
        public const string VALUE = "|VALUE|";
        public const string TILDE = "~";
        public const string DESCRIPTION = "|DESCRIPTION|";
        public const string SEMICOLON = ";";
    }

    /// <summary>
    /// Unit names of data items in the user's unit system.
    /// </summary>
    public static class UnitsConversion
    {
        /// <summary>
        /// The display unit of data item <paramref name="dataItemId"/> of the current vehicle, or
        /// <paramref name="defaultUnit"/> when the vehicle has no such item.
        /// </summary>
        public static string ConvertedUnitString(int dataItemId, string defaultUnit)
        {
            Vehicle vehicle = App.Instance.Vehicle;
            if (vehicle != null && vehicle.ECUs != null)
            {
                foreach (PRIVIVANVehicle.ECU.IECU ecu in vehicle.ECUs)
                {
                    DataItemDescriptor did = ecu.DataItems == null ? null : ecu.DataItems.Find(d => d.Id == dataItemId);
                    if (did != null)
                    {
                        return did.ConvertedUnitString(App.Instance.DataLayerObj);
                    }
                }
            }
            return defaultUnit;
        }
    }

    /// <summary>
    /// Machine-wide settings shared by all users (JSON in the common application data folder):
    /// ServerMode, BtdeviceID and their option lists.
    /// </summary>
    public static class SystemInfoStore
    {
        private static string FileName
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Diagnostic_Tool", "systeminfo.json"); }
        }

        public static Dictionary<string, string> Read()
        {
            Dictionary<string, string> d = new Dictionary<string, string>
            {
                { "ServerMode", "LEGACY" },
                { "_serverModeOptions", "LEGACY" },
                { "BtdeviceID", "" },
                { "_btDeviceOptions", "" }
            };
            try
            {
                if (File.Exists(FileName))
                {
                    foreach (KeyValuePair<string, string> kv in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FileName)))
                    {
                        d[kv.Key] = kv.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log.DebugException("SystemInfoStore.Read failed", ex);
            }
            return d;
        }

        public static bool Write(Dictionary<string, string> info)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                File.WriteAllText(FileName, JsonConvert.SerializeObject(info, Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                App.Log.DebugException("SystemInfoStore.Write failed", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Master settings of the installation (the program's appSettings).
    /// </summary>
    public static class SettingsStore
    {
        public static Dictionary<string, string> GetMasterSettings()
        {
            return ConfigurationManager.AppSettings.AllKeys.ToDictionary(k => k, k => ConfigurationManager.AppSettings[k]);
        }
    }

    /// <summary>
    /// Texts and keys of the question node screen.
    /// </summary>
    public static class Strings
    {
        public const string q_node_11 = "Entering Question_Node_Screen StartScreen()";
        public const string q_node_12 = "yes";
        public const string q_node_13 = "no";
        /// <summary>Master-settings key of the base address of guided-diagnostics pictures.</summary>
        public const string q_node_14 = "GDPictureBaseUrl";
    }
}

namespace Diagnostic_Tool.res
{
    /// <summary>
    /// Addresses of the guided-diagnostics chart-type service.
    /// </summary>
    public static class URL
    {
        public const string GDChartTypes = "GDChartTypes";
        public const string GDChartTypesLevel1 = "GDChartTypesLevel1";

        public static Dictionary<string, string> GetURLs()
        {
            return SettingsStore.GetMasterSettings();
        }
    }
}
