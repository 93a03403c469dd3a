using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Diagnostic_Tool
{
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
                { "ServerMode", "LEGACY" }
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
    /// Master settings of the installation: the server settings dictionary (ServerSettings.Dict).
    /// </summary>
    public static class SettingsStore
    {
        public static Dictionary<string, string> GetMasterSettings()
        {
            return new Dictionary<string, string>((IDictionary<string, string>)ServerSettings.Dict());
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
    /// Addresses of the guided-diagnostics chart-type service and of the chart definitions (GDChartUrl + chart id).
    /// </summary>
    public static class URL
    {
        public const string GDChartTypes = "GDChartTypes";
        public const string GDChartTypesLevel1 = "GDChartTypesLevel1";
        public const string GDChartUrl = "GDChartUrl";

        public static Dictionary<string, string> GetURLs()
        {
            return SettingsStore.GetMasterSettings();
        }
    }
}
