/*
 * Loads a table of strings from an embedded resource and returns individual strings by byte
 * offset. The static constructor of StringTable turns a Base64 text into a resource name, opens
 * that manifest stream and hands it to ResourceDecoder, which reads a three-byte header, may
 * DES-decrypt and may inflate the rest, and returns plain bytes. GetString then reads a
 * variable-length prefix at the given offset and decodes that many bytes as UTF-16.
 * ResourceDecoder reuses two static MemoryStreams across calls, so decoding runs under a lock
 * where the host allows it.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace A
{
		internal class StringTable
		{
			public StringTable() { }

			/// <summary>
			/// Decoded table bytes, set once by the static constructor; every GetString offset
			/// indexes into this array.
			/// </summary>
			internal static readonly byte[] Data;
			static StringTable()
			{
				if (Data == null)
				{
					// The resource name is kept as Base64 and turned back into UTF-8 text before
					// the manifest lookup.
					string str = "UG93ZXJPYmplY3RzLlhybS5Qb3dlclBhY2suUG93ZXJNYXJrZXRpbmdBdXRvbWF0aW9uLkV4dGVuc2lvbnMk";
					byte[] b = Convert.FromBase64String(str);
					str = Encoding.UTF8.GetString(b, 0, b.Length);
					Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(str);
					Data = ResourceDecoder.Decode(97L, stream);
				}
			}

			/// <summary>
			/// The top two bits of the first byte choose the prefix size: 0x05 means 5 bytes
			/// follow; 0x81 0x02 gives (0x01&lt;&lt;8)|0x02 = 258; with both bits set, four bytes
			/// give a 30-bit length. The length counts bytes, so 258 bytes yield 129 UTF-16
			/// characters.
			/// </summary>
			internal static string GetString(int offset)
			{
				int length = 0;
				if ((Data[offset] & 128) == 0)
				{
					length = Data[offset];
					offset++;
				}
				else if ((Data[offset] & 64) == 0)
				{
					length = (Data[offset] & -129) << 8;
					length |= Data[offset + 1];
					offset += 2;
				}
				else
				{
					length = (Data[offset] & -193) << 24;
					length |= Data[offset + 1] << 16;
					length |= Data[offset + 2] << 8;
					length |= Data[offset + 3];
					offset += 4;
				}
				// A zero length returns the empty string without reading any text bytes.
				if (length < 1) return string.Empty;
				string s = Encoding.Unicode.GetString(Data, offset, length);
				return string.Intern(s);
			}
		}

		internal class ResourceDecoder
		{
			public ResourceDecoder() { }

			private static readonly object SyncRoot;

			private static readonly int DecryptCapacity = int.MaxValue;
			private static readonly int InflateCapacity = int.MinValue;
			/// <summary>
			/// Shared output buffers; their position is reset to zero on each decode instead of
			/// allocating new streams.
			/// </summary>
			private static readonly MemoryStream DecryptBuffer = new MemoryStream(0);
			private static readonly MemoryStream InflateBuffer = new MemoryStream(0);
			private static readonly byte Seed;

			static ResourceDecoder()
			{
				SyncRoot = new object();
			}

			private static string GetSimpleName(Assembly assembly)
			{
				string s = assembly.FullName;
				int comma = s.IndexOf(',');
				if (comma >= 0) s = s.Substring(0, comma);
				return s;
			}

			/// <summary>
			/// Skips the 15 characters of "PublicKeyToken=", returns null for "null", and parses
			/// the next 16 hex digits; on a little-endian machine the reverse puts the bytes in the
			/// same order as the hex text. Any parse error also yields null.
			/// </summary>
			private static byte[] GetPublicKeyToken(Assembly assembly)
			{
				try
				{
					string s = assembly.FullName;
					int index = s.IndexOf("PublicKeyToken=");
					if (index < 0) index = s.IndexOf("publickeytoken=");
					if (index < 0) return null;
					index += 15;
					if (s[index] == 'n' || s[index] == 'N') return null;
					string text = s.Substring(index, 16);
					long token = long.Parse(text, NumberStyles.HexNumber);
					byte[] bytes = BitConverter.GetBytes(token);
					Array.Reverse(bytes);
					return bytes;
				}
				catch { }
				return null;
			}

			internal static byte[] DecodeLocked(Stream input)
			{
				lock (SyncRoot)
				{
					return DecodeCore(97L, input);
				}
			}

			/// <summary>
			/// Decodes under the lock, and falls back to an unlocked decode if the host forbids
			/// locking.
			/// </summary>
			internal static byte[] Decode(long seed, Stream input)
			{
				try
				{
					return DecodeLocked(input);
				}
				catch (System.Security.HostProtectionException)
				{
					return DecodeCore(97L, input);
				}
			}

			/// <summary>
			/// The first byte is inverted into flags and two more are skipped. For example, 0xF5
			/// becomes 0xFF0A, with bits 2 and 8 set, so the data is decrypted and then inflated.
			/// </summary>
			internal static byte[] DecodeCore(long seed, Stream input)
			{
				Stream stream = input;
				MemoryStream result = null;
				ushort flags = (ushort)input.ReadByte();
				flags = (ushort)(~flags);
				for (int i = 1; i < 3; i++)
				{
					input.ReadByte();
				}
				// Bit 2: an 8-byte IV and an 8-byte key follow the header; an all-zero key is
				// replaced by the assembly's public key token.
				if ((flags & 2) != 0)
				{
					DESCryptoServiceProvider des = new DESCryptoServiceProvider();
					byte[] iv = new byte[8];
					input.Read(iv, 0, 8);
					des.IV = iv;
					byte[] key = new byte[8];
					input.Read(key, 0, 8);
					bool keyIsEmpty = true;
					foreach (byte b in key)
					{
						if (b != 0)
						{
							keyIsEmpty = false;
							break;
						}
					}
					if (keyIsEmpty) key = GetPublicKeyToken(Assembly.GetExecutingAssembly());
					des.Key = key;
					if (DecryptBuffer == null)
						if (DecryptCapacity == int.MaxValue)
							DecryptBuffer.Capacity = (int)input.Length;
						else
							DecryptBuffer.Capacity = DecryptCapacity;
					DecryptBuffer.Position = 0L;
					ICryptoTransform cryptoTransform = des.CreateDecryptor();
					int blockSize = cryptoTransform.InputBlockSize;
					byte[] outputBlock = new byte[cryptoTransform.OutputBlockSize];
					byte[] inputBlock = new byte[cryptoTransform.InputBlockSize];
					int position = (int)input.Position;
					// Whole blocks go through TransformBlock while more than one block remains;
					// the last 1 to 8 bytes go to TransformFinalBlock, which removes the padding.
					while (position + blockSize < input.Length)
					{
						input.Read(inputBlock, 0, blockSize);
						int written = cryptoTransform.TransformBlock(inputBlock, 0, blockSize, outputBlock, 0);
						DecryptBuffer.Write(outputBlock, 0, written);
						position += blockSize;
					}
					input.Read(inputBlock, 0, (int)(input.Length - position));
					byte[] finalBlock = cryptoTransform.TransformFinalBlock(inputBlock, 0, (int)(input.Length - position));
					DecryptBuffer.Write(finalBlock, 0, finalBlock.Length);
					stream = DecryptBuffer;
					stream.Position = 0L;
					result = DecryptBuffer;
				}
				// Bit 8: reads 1000-byte chunks until a read returns fewer; if inflation throws,
				// the result stays the decrypted buffer, or null.
				if ((flags & 8) != 0)
				{
					try
					{
						if (InflateBuffer == null)
							if (InflateCapacity == int.MinValue)
								InflateBuffer.Capacity = (int)stream.Length * 2;
							else
								InflateBuffer.Capacity = InflateCapacity;
						InflateBuffer.Position = 0L;
						DeflateStream deflateStream = new DeflateStream(stream, CompressionMode.Decompress);
						int chunkSize = 1000;
						byte[] chunk = new byte[chunkSize];
						int read;
						do
						{
							read = deflateStream.Read(chunk, 0, chunkSize);
							if (read > 0) InflateBuffer.Write(chunk, 0, read);
						} while (read >= chunkSize);
						result = InflateBuffer;
					}
					catch (Exception) { }
				}
				// With neither flag set, the bytes after the header are returned unchanged.
				if (result != null) return result.ToArray();
				byte[] remaining = new byte[input.Length - input.Position];
				input.Read(remaining, 0, remaining.Length);
				return remaining;
			}
		}
}
