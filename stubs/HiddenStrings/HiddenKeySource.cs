// Stand-in for the obfuscator's hidden key source A.cbd03400764dad31fda6ee12a575b6edc, which reads
// the proxy-credential password and salt out of an embedded picture. Nothing is decoded: the key
// source holds no key material and hands back empty byte arrays, so the caller's decryption of
// stored credentials fails and it falls back to the credentials as stored (its own catch path).
using System;

namespace A
{
	public sealed class cbd03400764dad31fda6ee12a575b6edc : IDisposable
	{
		public enum c5c8461aefdac3adce84e4e90c72d0c27
		{
			c87f7be47d2c4c78935d366bf416c94c7
		}

		public enum c7fbbd8ba8f91dcfddeb59a3cbaaad360
		{
			c4acfb1a840e839ea5d558fbf7f98c913,
			c6c56644b05d7fc883a82b437bc952363
		}

		/// <summary>Opens a key source; the picture (which may be null) is not read, as nothing is decoded.</summary>
		public static cbd03400764dad31fda6ee12a575b6edc cd954a16bf66c4237375f1863ab9a40db(System.Drawing.Bitmap image, c5c8461aefdac3adce84e4e90c72d0c27 kind)
		{
			return new cbd03400764dad31fda6ee12a575b6edc();
		}

		/// <summary>Returns the requested key part; nothing is decoded, so it is empty.</summary>
		public byte[] c04a143837a8238aa1b2aed8202ff24e1(c7fbbd8ba8f91dcfddeb59a3cbaaad360 part)
		{
			return new byte[0];
		}

		public void Dispose()
		{
		}
	}
}
