// Stand-in for the obfuscator's hidden string provider A.cf7c89e5dc828fb76f2241f1aeb07cf3a.
// Nothing is decoded and no plain text replaces a hidden string: the id comes back as its own
// number, a non-empty string that callers can log, compare, search for and replace without
// failing.
using System.Globalization;

namespace A
{
	public static class cf7c89e5dc828fb76f2241f1aeb07cf3a
	{
		public static string c996aec85b59dc9f69ea7e0598f8e9cab(int id)
		{
			return id.ToString(CultureInfo.InvariantCulture);
		}
	}
}
