using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Persistent user preferences (key/value), kept as JSON in the user data folder.
    /// </summary>
    public class PreferencesManager
    {
        private static PreferencesManager managerObj;
        private Dictionary<string, string> preferences;
        private readonly string fileName;

        private PreferencesManager(string fileName)
        {
            this.fileName = fileName;
            preferences = new Dictionary<string, string>();
            try
            {
                if (File.Exists(fileName))
                {
                    preferences = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(fileName)) ?? new Dictionary<string, string>();
                }
            }
            catch (Exception ex)
            {
                App.Log.DebugException("Cannot read preferences " + fileName, ex);
            }
        }

        public static PreferencesManager ManagerObj
        {
            get
            {
                if (managerObj == null)
                {
                    managerObj = new PreferencesManager(Path.Combine(App.Instance.UserDataPath, "preferences.json"));
                }
                return managerObj;
            }
        }

        /// <summary>
        /// A copy of the preferences; reading a missing key throws. Setting it stores the
        /// dictionary and writes the file.
        /// </summary>
        public Dictionary<string, string> PreferencesDict
        {
            get { return new Dictionary<string, string>(preferences); }
            set
            {
                preferences = new Dictionary<string, string>(value);
                try
                {
                    File.WriteAllText(fileName, JsonConvert.SerializeObject(preferences, Formatting.Indented));
                }
                catch (Exception ex)
                {
                    App.Log.DebugException("Cannot write preferences " + fileName, ex);
                }
            }
        }

        /// <summary>True when the preference holds "true" (any case); false when it is missing.</summary>
        public bool GetBool(string key)
        {
            string value;
            return preferences.TryGetValue(key, out value) && bool.TryParse(value, out bool b) && b;
        }
    }
}
