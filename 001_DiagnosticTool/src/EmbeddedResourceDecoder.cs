/*
 * Turns a resource stream into a byte array. DecodeStream skips three bytes and reads an inverted
 * flag byte. Depending on the flags, it DES-decrypts the rest of the stream into one static buffer
 * and then inflates the data with Deflate into a second static buffer. It returns a copy of the
 * buffer written last, or the remaining raw bytes when neither step ran. Both buffers are shared
 * and rewound on each call, and DecodeSynchronized runs the decode under a lock.
 */
using System;

namespace Diagnostic_Tool
{
	internal class EmbeddedResourceDecoder
	{
		private static readonly object syncRoot;

		private static readonly int decryptBufferCapacity;

		private static readonly int inflateBufferCapacity;

		/// <summary>
		/// Shared by every call; writing restarts at position zero each time.
		/// </summary>
		private static readonly System.IO.MemoryStream decryptBuffer;

		private static readonly System.IO.MemoryStream inflateBuffer;

		private static readonly byte reserved;

		static EmbeddedResourceDecoder()
		{
			decryptBuffer = null;
			inflateBuffer = null;
			decryptBufferCapacity = int.MaxValue;
			inflateBufferCapacity = int.MinValue;
			decryptBuffer = new System.IO.MemoryStream(0);
			inflateBuffer = new System.IO.MemoryStream(0);
			syncRoot = new object();
		}

		public EmbeddedResourceDecoder()
		{
		}

		private static string GetAssemblyShortName(System.Reflection.Assembly assembly)
		{
			string fullName = assembly.FullName;
			int index = fullName.IndexOf(',');
			if (index >= 0)
			{
				fullName = fullName.Substring(0, index);
			}
			return fullName;
		}

		/// <summary>
		/// Parses the token from the assembly's full name, matching either casing of the label. A
		/// value starting with n or N, or any parse failure, gives null. Otherwise 16 hex digits
		/// are read as a long and reversed after BitConverter, so on a little-endian machine
		/// "0123456789abcdef" becomes bytes 01 23 45 67 89 ab cd ef.
		/// </summary>
		private static byte[] GetPublicKeyToken(System.Reflection.Assembly assembly)
		{
			try
			{
				string fullName = assembly.FullName;
				int index = fullName.IndexOf("PublicKeyToken=");
				if (index < 0)
				{
					index = fullName.IndexOf("publickeytoken=");
				}
				if (index < 0)
				{
					return null;
				}
				// 15 is the length of "PublicKeyToken=", so index now points at the first hex
				// digit.
				index += 15;
				if (fullName[index].Equals('n') || fullName[index].Equals('N'))
				{
					return null;
				}
				string hex = fullName.Substring(index, 16);
				long value = long.Parse(hex, System.Globalization.NumberStyles.HexNumber);
				byte[] token = System.BitConverter.GetBytes(value);
				System.Array.Reverse(token);
				return token;
			}
			catch
			{
			}
			return null;
		}

		internal static byte[] DecodeSynchronized(System.IO.Stream stream)
		{
			byte[] result;
			lock (syncRoot)
			{
				result = DecodeStream(97L, stream);
			}
			return result;
		}

		internal static byte[] Decode(long key, System.IO.Stream stream)
		{
			try
			{
				return DecodeSynchronized(stream);
			}
			catch
			{
				// Runs when the locked call throws. It decodes again without the lock, starting
				// from wherever the failed attempt left the stream.
				return DecodeStream(97L, stream);
			}
		}

		internal static byte[] DecodeStream(long key, object source)
		{
			// source must be a Stream. Any other object gives null here, and the first ReadByte
			// then throws.
			System.IO.Stream input = source as System.IO.Stream;
			System.IO.Stream current = input;
			System.IO.MemoryStream output = null;
			int skip;
			for (skip = 1; skip < 4; skip++)
			{
				input.ReadByte();
			}
			ushort flags = (ushort)input.ReadByte();
			// Example: byte 0xF5 inverts to 0xFF0A as a ushort. Bit 2 is then set, so decryption
			// runs, and bit 8 is set, so inflation runs.
			flags = (ushort)(~(int)flags);
			if ((flags & 2) != 0)
			{
				System.Security.Cryptography.DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider();
				byte[] iv = new byte[8];
				// The IV and then the key follow the flag byte directly, eight bytes each.
				int ivRead = input.Read(iv, 0, 8);
				des.IV = iv;
				byte[] desKey = new byte[8];
				int keyRead = input.Read(desKey, 0, 8);
				bool keyEmpty = true;
				foreach (byte keyByte in desKey)
				{
					if (keyByte != 0)
					{
						keyEmpty = false;
						break;
					}
				}
				// When all eight key bytes read are zero, the key comes from the executing
				// assembly's public key token.
				if (keyEmpty)
				{
					desKey = GetPublicKeyToken(System.Reflection.Assembly.GetExecutingAssembly());
				}
				des.Key = desKey;
				if (decryptBuffer == null)
				{
					if (decryptBufferCapacity.Equals(int.MaxValue))
					{
						decryptBuffer.Capacity = (int)input.Length;
					}
					else
					{
						decryptBuffer.Capacity = decryptBufferCapacity;
					}
				}
				decryptBuffer.Position = 0L;
				int outputBlockSize;
				int lastRead;
				{
					System.Security.Cryptography.ICryptoTransform transform = des.CreateDecryptor();
					int inputBlockSize = transform.InputBlockSize;
					outputBlockSize = transform.OutputBlockSize;
					{
						byte[] outBlock = new byte[transform.OutputBlockSize];
						byte[] inBlock = new byte[transform.InputBlockSize];
						int position = (int)input.Position;
						int written;
						// Full blocks are fed while more than one block remains. With 24 bytes
						// left, two blocks go through this loop and the last 8 go to
						// TransformFinalBlock. Writes use the count that TransformBlock returns,
						// not the block size.
						while (position + inputBlockSize < input.Length)
						{
							int blockRead = input.Read(inBlock, 0, inputBlockSize);
							written = transform.TransformBlock(inBlock, 0, inputBlockSize, outBlock, 0);
							decryptBuffer.Write(outBlock, 0, written);
							position += inputBlockSize;
						}
						lastRead = input.Read(inBlock, 0, (int)(input.Length - position));
						{
							byte[] finalBlock = transform.TransformFinalBlock(inBlock, 0, (int)(input.Length - position));
							decryptBuffer.Write(finalBlock, 0, finalBlock.Length);
							// Inflation, if flagged, then reads the decrypted bytes from the
							// start.
							current = decryptBuffer;
							{
								current.Position = 0L;
								output = decryptBuffer;
							}
						}
					}
				}
			}
			{
				System.IO.Compression.DeflateStream inflater;
				int chunkSize;
				int read;
				byte[] chunk;
				// Without decryption, inflation reads the original stream from just after the flag
				// byte.
				if ((flags & 8) != 0)
				{
					if (inflateBuffer == null)
					{
						if (inflateBufferCapacity.Equals(int.MinValue))
						{
							inflateBuffer.Capacity = (int)current.Length * 2;
						}
						else
						{
							inflateBuffer.Capacity = inflateBufferCapacity;
						}
					}
					inflateBuffer.Position = 0L;
					inflater = new System.IO.Compression.DeflateStream(current, System.IO.Compression.CompressionMode.Decompress);
					chunkSize = 1000;
					chunk = new byte[chunkSize];
					do
					{
						read = inflater.Read(chunk, 0, chunkSize);
						if (0 < read)
						{
							inflateBuffer.Write(chunk, 0, read);
						}
					}
					while (read >= chunkSize);
					output = inflateBuffer;
				}
				if (output != null)
				{
					return output.ToArray();
				}
				{
					// Reached only when neither flag bit was set; returns everything after the
					// flag byte unchanged.
					byte[] raw = new byte[input.Length - input.Position];
					input.Read(raw, 0, raw.Length);
					return raw;
				}
			}
		}
	}
}
