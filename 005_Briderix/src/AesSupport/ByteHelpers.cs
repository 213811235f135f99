using System;
using System.IO;
using System.Text;

namespace AesSupport
{
	/// <summary>
	/// Little-endian reading and writing of the header fields, DOS date and time, and the path helpers.
	/// An int value is written as 2 bytes and a long value as 4 bytes (WriteInt64: 8 bytes), as the ZIP
	/// records need it. Every reader and writer advances the offset.
	/// </summary>
	internal static class ByteHelpers
	{
		/// <summary>
		/// Gets whether the path ends with '/' or '\'.
		/// </summary>
		internal static bool EndsWithSeparator(string path)
		{
			return path.EndsWith("/") || path.EndsWith("\\");
		}

		/// <summary>
		/// Splits at the last '/' or '\': the file name after it (may be "") and the folder up to and
		/// including it ("" when there is none).
		/// </summary>
		internal static void SplitPath(string full, ref string fileName, ref string directory)
		{
			int index = full.LastIndexOfAny(new char[] { '/', '\\' });
			fileName = full.Substring(index + 1);
			directory = full.Substring(0, index + 1);
		}

		/// <summary>
		/// Opens or creates the file; null when that fails.
		/// </summary>
		internal static FileStream OpenFile(string name, FileMode mode, FileAccess access, FileShare share)
		{
			try
			{
				return new FileStream(name, mode, access, share);
			}
			catch
			{
				return null;
			}
		}

		internal static int ReadUInt16(byte[] buffer, ref int offset)
		{
			int value = buffer[offset] | (buffer[offset + 1] << 8);
			offset += 2;
			return value;
		}

		internal static void WriteUInt16(byte[] buffer, ref int offset, int value)
		{
			buffer[offset++] = (byte)value;
			buffer[offset++] = (byte)(value >> 8);
		}

		internal static void WriteUInt32(byte[] buffer, ref int offset, long value)
		{
			for (int i = 0; i < 4; i++)
			{
				buffer[offset++] = (byte)(value >> (8 * i));
			}
		}

		internal static string ReadString(byte[] buffer, ref int offset, int length, Encoding encoding)
		{
			string value = encoding.GetString(buffer, offset, length);
			offset += length;
			return value;
		}

		/// <summary>
		/// Writes exactly length bytes of the encoded text.
		/// </summary>
		internal static void WriteString(byte[] buffer, ref int offset, string value, int length, Encoding encoding)
		{
			byte[] bytes = encoding.GetBytes(value);
			Array.Copy(bytes, 0, buffer, offset, Math.Min(length, bytes.Length));
			offset += length;
		}

		/// <summary>
		/// DOS date and time; times before 1980 are written as 1980-01-01.
		/// </summary>
		internal static void ToDosDateTime(DateTime time, ref int dosDate, ref int dosTime)
		{
			if (time.Year < 1980)
			{
				time = new DateTime(1980, 1, 1);
			}
			dosDate = ((time.Year - 1980) << 9) | (time.Month << 5) | time.Day;
			dosTime = (time.Hour << 11) | (time.Minute << 5) | (time.Second / 2);
		}

		/// <summary>
		/// From DOS date and time; an invalid value (such as 0/0 of a volume label) gives 1980-01-01.
		/// </summary>
		internal static DateTime FromDosDateTime(int dosDate, int dosTime)
		{
			try
			{
				return new DateTime((dosDate >> 9) + 1980, (dosDate >> 5) & 15, dosDate & 31,
					dosTime >> 11, (dosTime >> 5) & 63, (dosTime & 31) * 2);
			}
			catch (ArgumentException)
			{
				return new DateTime(1980, 1, 1);
			}
		}

		internal static bool BytesEqual(byte[] first, byte[] second)
		{
			if (first.Length != second.Length)
			{
				return false;
			}
			for (int i = 0; i < first.Length; i++)
			{
				if (first[i] != second[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Reads an Int32. Bytes past the end of the buffer count as 0, because Archive.Write peeks
		/// at the next signature wherever an item ends.
		/// </summary>
		internal static int ReadInt32(byte[] buffer, ref int offset)
		{
			int value = 0;
			for (int i = 0; i < 4; i++)
			{
				if (offset + i < buffer.Length)
				{
					value |= buffer[offset + i] << (8 * i);
				}
			}
			offset += 4;
			return value;
		}

		internal static void WriteInt64(byte[] buffer, ref int offset, long value)
		{
			for (int i = 0; i < 8; i++)
			{
				buffer[offset++] = (byte)(value >> (8 * i));
			}
		}

		internal static long ReadUInt32(byte[] buffer, ref int offset)
		{
			long value = (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));
			offset += 4;
			return value;
		}

		/// <summary>
		/// Reads an Int64; throws when the buffer is too short.
		/// </summary>
		internal static long ReadInt64(byte[] buffer, ref int offset)
		{
			long value = BitConverter.ToInt64(buffer, offset);
			offset += 8;
			return value;
		}

		/// <summary>
		/// Reads a name of length characters from the Xceed Unicode extra field (0x554E), which
		/// holds it in UTF-16LE.
		/// </summary>
		internal static string ReadUnicodeString(byte[] buffer, ref int offset, int length)
		{
			string value = Encoding.Unicode.GetString(buffer, offset, 2 * length);
			offset += 2 * length;
			return value;
		}
	}
}
