// Stand-in for the obfuscator's hidden string table (StringTable.Get), which the strongly typed
// resource class reads every key through. Nothing is decoded and no text is put in place of a
// hidden one: an id is handed back as its own number, so it works as a key into the program's
// embedded resource set (whose texts are their own key numbers) and as a base name for the ResourceManager.
using System.Globalization;

namespace Diagnostic_Tool.Properties
{
	public static class StringTable
	{
		/// <summary>
		/// Returns the key for hidden string <paramref name="id"/>: the id itself, never null.
		/// </summary>
		public static string Get(int id)
		{
			return id.ToString(CultureInfo.InvariantCulture);
		}
	}
}
