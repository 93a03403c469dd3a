// Stand-in for the obfuscator's hidden settings dictionary A.c9300b04520ded2afde89983ab0fdbdfb
// (server addresses such as "UpdateUrl"). Nothing hidden is decoded: the dictionary is read from
// the running program's own configuration file (<appSettings>), where every address points at
// the local stand-in web server on 127.0.0.1.
using System.Collections.Generic;
using System.Configuration;

namespace A
{
	public static class c9300b04520ded2afde89983ab0fdbdfb
	{
		public static object cff1d353de96d0363d867163b752e624c()
		{
			Dictionary<string, string> d = new Dictionary<string, string>();
			foreach (string key in ConfigurationManager.AppSettings.AllKeys)
			{
				d[key] = ConfigurationManager.AppSettings[key];
			}
			return d;
		}
	}
}
