using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using Newtonsoft.Json;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Server configuration: the server address dictionary (the same one InternetState reads) and
    /// the application type sent with requests.
    /// </summary>
    public static class ServerSettings
    {
        /// <summary>Key of the ECU-update service address.</summary>
        public static string DSAURLKEY = "DSAUrl";

        public static object Dict()
        {
            return A.c9300b04520ded2afde89983ab0fdbdfb.cff1d353de96d0363d867163b752e624c();
        }

        public static string DefaultAppType()
        {
            return ConfigurationManager.AppSettings["AppType"] ?? "";
        }
    }

    /// <summary>
    /// Web addresses of the upload services.
    /// </summary>
    public static class Global
    {
        public static IDictionary<string, string> My_Web_Addresses
        {
            get { return (IDictionary<string, string>)ServerSettings.Dict(); }
        }
    }

    /// <summary>
    /// Names shared by several screens.
    /// </summary>
    public static class Globals
    {
        /// <summary>Settings key of the temperature unit preference.</summary>
        public const string TEMPERATURE_PREF = "Temperature_Units";

        public const string FAHRENHEIT = "fahrenheit";
    }

    /// <summary>
    /// Licence data. The access level is the unlicensed level 1.
    /// </summary>
    public class LicenseSettings
    {
        public const int UnlicensedAccessLevel = 1;

        /// <summary>Licence-server settings (key "WDApiBase": base address of the web API).</summary>
        public static IDictionary<string, string> dSettings = (IDictionary<string, string>)ServerSettings.Dict();

        public string OEM { get; private set; }

        public string RegistrationId { get; private set; }

        public int AccessLevel { get; private set; }

        public string AuthToken { get; private set; }

        public class RegistrationResponseType
        {
            public string result { get; set; }
            public string message { get; set; }
            public string registration_id { get; set; }
        }

        /// <summary>
        /// Reads the licence settings. No licence can be had, so the access level stays the
        /// unlicensed level 1 whatever is stored or configured.
        /// </summary>
        public static LicenseSettings Load()
        {
            LicenseSettings ls = new LicenseSettings();
            ls.OEM = ConfigurationManager.AppSettings["OEM"] ?? "";
            ls.RegistrationId = Diagnostic_Tool.Properties.Settings.Default.RegistrationId;
            ls.AccessLevel = UnlicensedAccessLevel;
            ls.AuthToken = "";
            return ls;
        }

        /// <summary>
        /// Registers the product; on success the registration id is stored (it raises no access
        /// level).
        /// </summary>
        public RegistrationResponseType Register(string productKey, string warrantyId, string dealer, string email)
        {
            RegistrationResponseType r = Post("/register",
                "productkey=" + HttpUtility.UrlEncode(productKey) + "&warrantyid=" + HttpUtility.UrlEncode(warrantyId) +
                "&dealer=" + HttpUtility.UrlEncode(dealer) + "&email=" + HttpUtility.UrlEncode(email) +
                "&OEM=" + HttpUtility.UrlEncode(OEM) + "&mobo=" + HttpUtility.UrlEncode(App.GetMotherboardID()));
            if (r != null && "OK".Equals(r.result) && !string.IsNullOrEmpty(r.registration_id))
            {
                RegistrationId = r.registration_id;
                Diagnostic_Tool.Properties.Settings.Default.RegistrationId = r.registration_id;
                Diagnostic_Tool.Properties.Settings.Default.Save();
            }
            return r;
        }

        private static RegistrationResponseType Post(string path, string postData)
        {
            return JsonConvert.DeserializeObject<RegistrationResponseType>(WebMethods.PostForm(dSettings["WDApiBase"] + path, postData));
        }
    }

    /// <summary>
    /// The web-API session of this installation (App.Instance.server).
    /// </summary>
    public class ServerInfo
    {
        public ServerInfo(LicenseSettings licenseSettings)
        {
            WDWebApiAuthToken = licenseSettings.AuthToken;
        }

        /// <summary>Auth token of the web API; empty without a confirmed registration.</summary>
        public string WDWebApiAuthToken { get; private set; }
    }
}
